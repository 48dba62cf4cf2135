// Stand-in for the host's NiceIO path type: an immutable, normalised path value (forward slashes,
// no trailing slash, "." removed, ".." collapsed where possible) with the file queries the program uses.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode { Native, Forward, Backward }

    public class NPath
    {
        private readonly string m_Root;        // "/" (or a drive) when rooted, else ""
        private readonly string[] m_Segments;
        private readonly string m_Path;
        private readonly bool m_Empty;         // made from "": names nothing that exists

        public NPath(string path)
        {
            m_Empty = path == "";
            path = path.Replace('\\', '/');
            m_Root = Path.GetPathRoot(path) ?? "";
            var segments = new List<string>();
            foreach (var s in path.Substring(m_Root.Length).Split('/'))
            {
                if (s == "" || s == ".")
                    continue;
                if (s == ".." && segments.Count > 0 && segments[^1] != "..")
                    segments.RemoveAt(segments.Count - 1);
                else if (s != ".." || m_Root == "")
                    segments.Add(s);
            }
            m_Segments = segments.ToArray();
            // The empty relative path is "." (the current directory), so "{Parent}/{name}" stays relative.
            m_Path = m_Root == "" && m_Segments.Length == 0 ? "." : m_Root + string.Join("/", m_Segments);
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public static NPath CurrentDirectory => new NPath(Directory.GetCurrentDirectory());

        public override string ToString() => m_Path;

        public string ToString(SlashMode mode)
        {
            char slash = mode == SlashMode.Backward ? '\\' : mode == SlashMode.Forward ? '/' : Path.DirectorySeparatorChar;
            return m_Path.Replace('/', slash);
        }

        public override bool Equals(object obj) => obj is NPath other && other.m_Path == m_Path;
        public override int GetHashCode() => m_Path.GetHashCode();
        public static bool operator ==(NPath a, NPath b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NPath a, NPath b) => !(a == b);


        public bool IsRoot => m_Root != "";
        public bool IsRelative => !IsRoot;
        public NPath Parent => IsRoot && m_Segments.Length == 0 ? null : Combine("..");
        public string FileName => m_Segments.Length == 0 ? "" : m_Segments[^1];
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);
        public string Extension => Path.GetExtension(FileName).TrimStart('.');

        public bool HasExtension(params string[] extensions) =>
            extensions.Any(e => string.Equals(e.TrimStart('.'), Extension, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A rooted argument is joined like a relative one: its text is placed after this path's
        /// text and normalised again. NiceIO itself throws ArgumentException when asked to combine
        /// a non-relative path.
        /// </summary>
        public NPath Combine(params NPath[] append) =>
            append.Aggregate(this, (a, b) => a.m_Path == "." ? b : new NPath(a.m_Path + "/" + b.m_Path));

        public NPath MakeAbsolute() => IsRoot ? this : CurrentDirectory.Combine(this);

        // Both checks compare absolute forms, so relative and absolute paths mix.
        public bool IsChildOf(NPath parent)
        {
            NPath a = MakeAbsolute(), b = parent.MakeAbsolute();
            return a.m_Root == b.m_Root && a.m_Segments.Length > b.m_Segments.Length
                && a.m_Segments.Take(b.m_Segments.Length).SequenceEqual(b.m_Segments);
        }

        public NPath RelativeTo(NPath basePath)
        {
            NPath a = MakeAbsolute(), b = basePath.MakeAbsolute();
            int common = 0;
            while (common < a.m_Segments.Length && common < b.m_Segments.Length && a.m_Segments[common] == b.m_Segments[common])
                common++;
            return new NPath(string.Join("/", Enumerable.Repeat("..", b.m_Segments.Length - common).Concat(a.m_Segments.Skip(common))));
        }

        public bool FileExists() => !m_Empty && File.Exists(m_Path);
        public bool DirectoryExists() => !m_Empty && Directory.Exists(m_Path);
        public bool Exists() => FileExists() || DirectoryExists();
        public string ReadAllText() => File.ReadAllText(m_Path);
        public string[] ReadAllLines() => File.ReadAllLines(m_Path);

        // Listings are `this` combined with each entry's relative path, sorted; a missing folder gives none.
        public IEnumerable<NPath> Files(bool recurse = false) => FilesIfExists("*", recurse);
        /// <summary>
        /// NiceIO's own Files and Contents throw DirectoryNotFoundException for a missing folder,
        /// where these return an empty listing.
        /// </summary>
        public IEnumerable<NPath> Contents(bool recurse = false) => List(Directory.EnumerateFileSystemEntries, "*", recurse);
        public IEnumerable<NPath> FilesIfExists(string pattern, bool recurse) => List(Directory.EnumerateFiles, pattern, recurse);

        private IEnumerable<NPath> List(System.Func<string, string, SearchOption, IEnumerable<string>> enumerate, string pattern, bool recurse)
        {
            if (!DirectoryExists())
                return new NPath[0];
            return enumerate(m_Path, pattern, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(e => Combine(Path.GetRelativePath(m_Path, e)))
                .OrderBy(p => p.m_Path, System.StringComparer.Ordinal)
                .ToArray();
        }
    }

    public static class Extensions
    {
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));
    }
}
