// Stand-in for the NiceIO path library: a path value with the members the build program calls,
// working on the real file system. Relative paths resolve against the current directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public class NPath
    {
        private readonly string m_Path;

        public NPath(string path)
        {
            m_Path = Normalize(path);
        }

        private static string Normalize(string path)
        {
            path = path.Replace('\\', '/');
            var absolute = path.StartsWith("/");
            var parts = new List<string>();
            foreach (var part in path.Split('/'))
            {
                if (part == "" || part == ".")
                    continue;
                if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else
                    parts.Add(part);
            }
            var joined = string.Join("/", parts);
            if (absolute)
                return "/" + joined;
            return joined == "" ? "." : joined;
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public NPath Combine(params string[] parts)
        {
            var result = m_Path;
            foreach (var part in parts)
                result = part.Replace('\\', '/').StartsWith("/") ? part : result + "/" + part;
            return new NPath(result);
        }

        public NPath Combine(params NPath[] parts) => Combine(parts.Select(p => p.ToString()).ToArray());

        /// <summary>
        /// Only a leading slash counts as absolute in this stub, so a drive path such as "C:/x"
        /// reads as relative. NiceIO recognises drive letters.
        /// </summary>
        public bool IsRelative => !m_Path.StartsWith("/");
        public bool IsCurrentDir => m_Path == ".";

        public NPath Parent
        {
            get
            {
                var index = m_Path.LastIndexOf('/');
                if (index < 0)
                    return new NPath(".");
                return new NPath(index == 0 ? "/" : m_Path.Substring(0, index));
            }
        }

        public string FileName => m_Path.Substring(m_Path.LastIndexOf('/') + 1);

        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);

        /// <summary>
        /// The extension without its leading dot, or empty.
        /// </summary>
        public string Extension
        {
            get
            {
                var index = FileName.LastIndexOf('.');
                return index <= 0 ? string.Empty : FileName.Substring(index + 1);
            }
        }

        public NPath ChangeExtension(string extension)
        {
            var name = FileNameWithoutExtension;
            if (extension.Length > 0)
                name += "." + extension.TrimStart('.');
            return Parent.Combine(name);
        }

        public bool HasExtension(string extension)
        {
            return string.Equals(Extension, extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
        }

        public bool Exists() => File.Exists(m_Path) || Directory.Exists(m_Path);

        public bool Exists(string relative) => Combine(relative).Exists();

        public bool FileExists() => File.Exists(m_Path);

        public bool IsChildOf(NPath parent)
        {
            var prefix = parent.m_Path == "/" ? "/" : parent.m_Path + "/";
            return parent.IsCurrentDir ? IsRelative && !IsCurrentDir : m_Path.StartsWith(prefix);
        }

        public NPath RelativeTo(NPath basePath)
        {
            return new NPath(Path.GetRelativePath(basePath.MakeAbsolute().m_Path, MakeAbsolute().m_Path));
        }

        public NPath MakeAbsolute() => IsRelative ? new NPath(Path.GetFullPath(m_Path)) : this;

        /// <summary>
        /// Files matching a wildcard pattern such as "*.xml" or an exact name, sorted by path.
        /// </summary>
        public IEnumerable<NPath> Files(string filter, bool recurse)
        {
            if (!Directory.Exists(m_Path))
                return Array.Empty<NPath>();
            var option = recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.GetFiles(m_Path, filter, option).OrderBy(f => f, StringComparer.Ordinal).Select(f => new NPath(f)).ToArray();
        }

        public IEnumerable<NPath> Files(bool recurse) => Files("*", recurse);

        public IEnumerable<NPath> Files(string[] extensions, bool recurse) => Files(recurse).Where(f => extensions.Any(f.HasExtension));

        public string ReadAllText() => File.ReadAllText(m_Path);

        public NPath WriteAllText(string contents)
        {
            EnsureParentDirectoryExists();
            File.WriteAllText(m_Path, contents);
            return this;
        }

        public void EnsureParentDirectoryExists()
        {
            Directory.CreateDirectory(Parent.m_Path);
        }

        public string InQuotes() => "\"" + m_Path + "\"";

        public override string ToString() => m_Path;

        public override bool Equals(object obj) => obj is NPath other && other.m_Path == m_Path;

        public override int GetHashCode() => m_Path.GetHashCode();
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);

        public static NPath[] ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p)).ToArray();

        public static string InQuotes(this string text) => "\"" + text + "\"";

        public static void Add(this List<NPath> list, IEnumerable<NPath> items) => list.AddRange(items);
    }
}
