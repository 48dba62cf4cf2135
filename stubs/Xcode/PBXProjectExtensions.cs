// Stand-in for the host's Xcode project API extensions: embedding a framework in an app target and referencing
// another Xcode project.
using System.Linq;
using Claunia.PropertyList;
using UnityEditor.iOS.Xcode.PBX;

namespace UnityEditor.iOS.Xcode.Extensions
{
    public static class PBXProjectExtensions
    {
        // The file goes once into the target's "Embed Frameworks" phase (copied to Frameworks), code-signed on copy.
        public static void AddFileToEmbedFrameworks(this PBXProject project, string targetGuid, string fileGuid, string frameworkTargetGuid)
        {
            var phase = project.copyFiles[project.AddCopyFilesBuildPhase(targetGuid, "Embed Frameworks", "", "10")];
            if (project.FindFrameworkByFileGuid(phase, fileGuid) == null)
                project.AddBuildFile(phase.guid, fileGuid, false, null).codeSignOnCopy = true;
        }

        // A reference to the other project in the main group and, once, an entry in the project's projectReferences.
        public static void AddExternalProjectDependency(this PBXProject project, string path, string projectName, PBXSourceTree sourceTree)
        {
            var fileGuid = project.AddFile(path, projectName, sourceTree);
            var references = project.Project.Arr("projectReferences");
            if (references.OfType<NSDictionary>().Any(r => r.Str("ProjectRef") == fileGuid))
                return;
            var products = project.AddObject("PBXGroup:Products:" + path,
                NSExt.Make("isa", "PBXGroup", "children", new NSArray(), "name", "Products", "sourceTree", "<group>"));
            references.Add(NSExt.Make("ProductGroup", products, "ProjectRef", fileGuid));
        }
    }
}
