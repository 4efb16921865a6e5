// Stand-in for the Bee build system's core: an action graph that records every action with its
// inputs and outputs while the build program sets up, then runs the actions that make the files the
// build asks for, each file's producer before its users. There is no incremental cache: every run
// rebuilds, and the files an earlier run made that this run does not make are removed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NiceIO;

namespace Bee.Core
{
    public class CSharpActionContext
    {
    }

    public class Backend
    {
        private class BuildAction
        {
            public string Name;
            public NPath[] Targets;
            public List<NPath> Inputs;
            public Action Run;
        }

        private readonly List<BuildAction> m_Actions = new List<BuildAction>();
        private readonly Dictionary<NPath, BuildAction> m_Producers = new Dictionary<NPath, BuildAction>();
        private readonly Dictionary<string, List<NPath>> m_Aliases = new Dictionary<string, List<NPath>>();
        private readonly List<string> m_HashedExtensions = new List<string>();

        public static Backend Current { get; set; }

        public IEnumerable<NPath> AllTargets => m_Producers.Keys;

        /// <summary>
        /// Kept for the file signature scan; with no incremental cache here it changes nothing.
        /// </summary>
        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string extension)
        {
            m_HashedExtensions.Add(extension);
        }

        public void AddAction(string name, NPath[] targets, NPath[] inputs, Action run)
        {
            var action = new BuildAction { Name = name, Targets = targets, Inputs = inputs.Where(i => i != null).ToList(), Run = run };
            foreach (var target in targets)
            {
                if (m_Producers.TryGetValue(target, out var other))
                    throw new Exception($"'{target}' is produced by two actions: '{other.Name}' and '{name}'");
                m_Producers[target] = action;
            }
            m_Actions.Add(action);
        }

        /// <summary>
        /// Runs an executable. With a response file the arguments are written one a line to
        /// "&lt;first target&gt;.rsp" and passed as "@file"; empty arguments are left out.
        /// </summary>
        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executable, string[] arguments, bool useResponseFile, object environment, object workingDirectory, bool allowUnexpectedOutput)
        {
            AddAction(actionName, targetFiles, inputs, () =>
            {
                var args = arguments.Where(a => !string.IsNullOrEmpty(a)).ToArray();
                if (useResponseFile)
                {
                    var responseFile = new NPath(targetFiles[0] + ".rsp");
                    responseFile.WriteAllText(string.Join("\n", args) + "\n");
                    args = new[] { "@" + responseFile.InQuotes() };
                }
                foreach (var target in targetFiles)
                    target.EnsureParentDirectoryExists();
                var info = new ProcessStartInfo(executable.Trim('"'), string.Join(" ", args))
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(info))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEnd() + error.Result;
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new Exception($"Exit code {process.ExitCode}\n{output}");
                    var missing = targetFiles.FirstOrDefault(t => !t.FileExists());
                    if (missing != null)
                        throw new Exception($"'{missing}' was not made\n{output}");
                }
            });
        }

        public void AddCSharpAction<TArgs>(string name, NPath[] targets, NPath[] inputs, Action<CSharpActionContext, TArgs> method, TArgs arguments)
        {
            AddAction(name, targets, inputs, () =>
            {
                foreach (var target in targets)
                    target.EnsureParentDirectoryExists();
                method(new CSharpActionContext(), arguments);
            });
        }

        public void AddAliasDependency(string alias, NPath file)
        {
            if (!m_Aliases.TryGetValue(alias, out var files))
                m_Aliases[alias] = files = new List<NPath>();
            files.Add(file);
        }

        /// <summary>
        /// Makes the action that produces target also wait for dependency.
        /// </summary>
        public void AddDependency(NPath target, NPath dependency)
        {
            if (!m_Producers.TryGetValue(target, out var action))
                throw new Exception($"'{target}' has no producer to depend on '{dependency}'");
            action.Inputs.Add(dependency);
        }

        public NPath SetupCopyFile(NPath dst, NPath src)
        {
            AddAction($"Copy {dst}", new[] { dst }, new[] { src }, () =>
            {
                dst.EnsureParentDirectoryExists();
                File.Copy(src.ToString(), dst.ToString(), true);
            });
            return dst;
        }

        public NPath SetupWriteFile(NPath path, string contents)
        {
            AddAction($"WriteText {path}", new[] { path }, Array.Empty<NPath>(), () => path.WriteAllText(contents));
            return path;
        }

        /// <summary>
        /// Runs the actions that make the requested files and the files added to aliases, once
        /// each, the producer of each input first. Files that the previous run listed in
        /// madeFilesList and that this run does not make are removed first. A failing action
        /// throws with its name and what it printed.
        /// </summary>
        public void Run(IEnumerable<NPath> requested, NPath madeFilesList)
        {
            var order = new List<BuildAction>();
            var done = new HashSet<BuildAction>();
            var running = new HashSet<BuildAction>();
            foreach (var file in requested.Concat(m_Aliases.Values.SelectMany(f => f)))
            {
                if (m_Producers.TryGetValue(file, out var producer))
                    Order(producer, order, done, running);
            }

            // Kept relative to the project folder, so that a copy of the folder removes its own files.
            var made = order.SelectMany(a => a.Targets).Select(t => Path.GetRelativePath(Directory.GetCurrentDirectory(), t.MakeAbsolute().ToString())).ToList();
            if (madeFilesList.FileExists())
            {
                foreach (var stale in File.ReadAllLines(madeFilesList.ToString()).Except(made))
                    RemoveWithEmptiedFolders(stale);
            }
            madeFilesList.EnsureParentDirectoryExists();
            File.WriteAllLines(madeFilesList.ToString(), made);

            foreach (var action in order)
            {
                try
                {
                    action.Run();
                }
                catch (Exception e)
                {
                    throw new Exception($"Action '{action.Name}' failed: {e.Message}", e);
                }
            }
        }

        private void Order(BuildAction action, List<BuildAction> order, HashSet<BuildAction> done, HashSet<BuildAction> running)
        {
            if (done.Contains(action))
                return;
            if (!running.Add(action))
                throw new Exception($"Action '{action.Name}' depends on its own output");
            foreach (var input in action.Inputs)
            {
                if (m_Producers.TryGetValue(input, out var producer))
                    Order(producer, order, done, running);
            }
            running.Remove(action);
            done.Add(action);
            order.Add(action);
        }

        private static void RemoveWithEmptiedFolders(string file)
        {
            if (!File.Exists(file))
                return;
            File.Delete(file);
            var folder = Path.GetDirectoryName(file);
            while (folder != "" && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
                folder = Path.GetDirectoryName(folder);
            }
        }
    }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string contents) => Backend.Current.SetupWriteFile(path, contents);
    }
}
