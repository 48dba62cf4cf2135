// Stand-in for the host's build backend copy action (Bee.Tools).
using System.IO;
using Bee.Core;
using NiceIO;

namespace Bee.Tools
{
    public class CopyTool
    {
        private static readonly CopyTool s_Instance = new CopyTool();

        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath destination, NPath source)
        {
            Backend.Current.Register(destination, () => File.Copy(source.ToString(), destination.ToString()), source);
            return destination;
        }
    }
}
