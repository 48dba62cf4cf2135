// Stand-in for the host's file action helpers: copies and symbolic links set up through the build backend.
using System;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.Tools;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public static class FilesHelper
    {
        // The filter gets each source path as listed from src.
        public static NPath[] SetupCopyOfExistingFilesInDirectory(NPath dest, NPath src, Func<NPath, bool> filter = null)
        {
            return src.Files(true).Where(f => filter == null || filter(f))
                .Select(f => CopyTool.Instance().Setup(dest.Combine(f.RelativeTo(src)), f)).ToArray();
        }

        public static NPath SetupCopyFile(NPath dest, NPath src) => CopyTool.Instance().Setup(dest, src);

        // The link holds target as given; a relative target is relative to the link's folder. The file it
        // points to is the link's input, so a generated target is built first.
        public static NPath SetupSymlink(NPath target, NPath link)
        {
            var input = target.IsRelative ? link.Parent.Combine(target) : target;
            Backend.Current.Register(link, () => File.CreateSymbolicLink(link.ToString(), target.ToString()), input);
            return link;
        }
    }
}
