using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace AndroidPlayerBuildProgram.Tests
{
    /// <summary>
    /// A copy of stubs/example in a temporary folder, beside a link to stubs/AndroidPlayer, whose
    /// input JSON a test can change before it starts the program there as the editor does.
    /// </summary>
    public sealed class ExampleRun : IDisposable
    {
        static readonly string s_Repo = FindRepo();
        static readonly string s_Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        public static readonly string StubsBin = Path.Combine(s_Repo, "stubs", "bin", s_Configuration, "net10.0");
        static readonly string s_Program = Path.Combine(s_Repo, "src", "bin", s_Configuration, "net10.0", "AndroidPlayerBuildProgram.dll");

        readonly string m_Temp = Path.Combine(Path.GetTempPath(), "apbp-" + Guid.NewGuid().ToString("N"));

        public ExampleRun()
        {
            Root = Path.Combine(m_Temp, "example");
            CopyDirectory(Path.Combine(s_Repo, "stubs", "example"), Root);
            Directory.CreateSymbolicLink(Path.Combine(m_Temp, "AndroidPlayer"), Path.Combine(s_Repo, "stubs", "AndroidPlayer"));
        }

        /// <summary>
        /// The game project folder that the program runs in.
        /// </summary>
        public string Root { get; }

        public string Output { get; private set; }

        static string FindRepo()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "AndroidPlayerBuildProgram.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        static void CopyDirectory(string src, string dst)
        {
            foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(src, file);
                if (relative.StartsWith("Library") || relative.StartsWith("Build") || relative.EndsWith("Output.json"))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dst, relative)));
                File.Copy(file, Path.Combine(dst, relative));
            }
        }

        public string PathOf(string relative) => Path.Combine(Root, relative);

        /// <summary>
        /// Changes the input data of one type, read from and written back to its JSON file.
        /// </summary>
        public void Edit(string typeName, Action<JsonObject> edit)
        {
            var file = PathOf($"data/{typeName}.json");
            var json = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            edit(json);
            File.WriteAllText(file, json.ToJsonString());
        }

        public void WriteFile(string relative, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative)));
            File.WriteAllText(PathOf(relative), contents);
        }

        public string Read(string relative) => File.ReadAllText(PathOf(relative));

        public bool Exists(string relative) => File.Exists(PathOf(relative));

        public string[] FilesUnder(string relative) => Directory.GetFiles(PathOf(relative), "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(PathOf(relative), f).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Starts the program with the given arguments (by default the stand-in folder and the
        /// data folder) and returns its exit code; Output holds what it printed.
        /// </summary>
        public int Start(params string[] arguments)
        {
            if (arguments.Length == 0)
                arguments = new[] { StubsBin, "data" };
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add("exec");
            info.ArgumentList.Add(s_Program);
            foreach (var argument in arguments)
                info.ArgumentList.Add(argument);
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                Output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            Directory.Delete(m_Temp, true);
        }
    }
}
