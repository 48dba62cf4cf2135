// Stand-in for the host's build backend (Bee.Core): a graph of file actions keyed by their output path,
// built on request, plus the small helpers the program uses from the same namespace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;

namespace Bee.Core
{
    public enum DependencyKind { Default, InputDependencies }

    public class Backend
    {
        // A build program starts a fresh graph (PlayerBuildProgramBase's constructor).
        public static Backend Current { get; internal set; } = new Backend();

        private readonly Dictionary<NPath, (Action action, NPath[] inputs)> m_Actions = new Dictionary<NPath, (Action, NPath[])>();
        private readonly Dictionary<NPath, List<NPath>> m_Dependencies = new Dictionary<NPath, List<NPath>>();

        public void AddDependency(NPath target, IEnumerable<NPath> deps, DependencyKind kind)
        {
            if (!m_Dependencies.TryGetValue(target, out var list))
                m_Dependencies[target] = list = new List<NPath>();
            list.AddRange(deps);
        }

        public void Register(NPath output, Action action, params NPath[] inputs) => m_Actions[output] = (action, inputs);

        public void Build(IEnumerable<NPath> outputs)
        {
            var done = new HashSet<NPath>();
            foreach (var output in outputs)
                Build(output, done);
        }

        private void Build(NPath output, HashSet<NPath> done)
        {
            if (!done.Add(output))
                return;
            bool registered = m_Actions.TryGetValue(output, out var entry);
            var deps = m_Dependencies.TryGetValue(output, out var list) ? list : new List<NPath>();
            foreach (var dep in deps.Concat(registered ? entry.inputs : new NPath[0]))
                Build(dep, done);
            if (!registered)
                return;

            // Replace whatever is at the output (a file, a link, a folder) so nothing is written through a link.
            var path = output.ToString();
            var info = new FileInfo(path);
            if (info.Exists || info.LinkTarget != null)
                info.Delete();
            else if (Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            entry.action();
        }
    }

    public static class HostPlatform
    {
        public static bool IsWindows => OperatingSystem.IsWindows();
    }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string text)
        {
            Backend.Current.Register(path, () => File.WriteAllText(path.ToString(), text));
            return path;
        }
    }

    public static class EnumerableExtensions
    {
        public static string SeparateWith(this IEnumerable<string> values, string separator) => string.Join(separator, values);

        public static void ForEach<T>(this IEnumerable<T> values, Action<T> action)
        {
            foreach (var v in values)
                action(v);
        }
    }
}
