// Stand-in for the host's Xcode capability API: ProjectCapabilityManager (a target's entitlements plus the
// project changes that go with a capability) and GameCenterInfo.
using System.IO;
using System.Linq;
using UnityEditor.iOS.Xcode.PBX;

namespace UnityEditor.iOS.Xcode
{
    public class ProjectCapabilityManager
    {
        readonly PBXProject m_Project;
        readonly string m_EntitlementFilePath;
        readonly string m_TargetGuid;

        public PlistDocument Entitlements { get; private set; }

        public ProjectCapabilityManager(PBXProject project, string entitlementFilePath, string targetName, string targetGuid)
        {
            m_Project = project;
            m_EntitlementFilePath = entitlementFilePath;
            m_TargetGuid = targetGuid;
        }

        public void AddPushNotifications(bool development)
        {
            GetEntitlements().SetString("aps-environment", development ? "development" : "production");
        }

        public void AddGameCenter()
        {
            GetEntitlements().SetBoolean("com.apple.developer.game-center", true);
            m_Project.AddFrameworkToProject(m_TargetGuid, "GameKit.framework", false);
        }

        // The first capability loads the entitlements (or starts empty ones) and adds the file to the project.
        PlistElementDict GetEntitlements()
        {
            if (Entitlements == null)
            {
                Entitlements = new PlistDocument();
                if (File.Exists(m_EntitlementFilePath))
                    Entitlements.ReadFromFile(m_EntitlementFilePath);
                string path = EntitlementsProjectPath();
                m_Project.AddFile(path, path, PBXSourceTree.Source);
                m_Project.SetBuildProperty(m_TargetGuid, "CODE_SIGN_ENTITLEMENTS", path);
            }
            return Entitlements.root;
        }

        // Relative to the nearest folder above the file that holds an .xcodeproj, else to the file's own folder.
        string EntitlementsProjectPath()
        {
            string file = Path.GetFullPath(m_EntitlementFilePath);
            string projectDir = Path.GetDirectoryName(file);
            for (var dir = projectDir; dir != null; dir = Path.GetDirectoryName(dir))
            {
                if (Directory.Exists(dir) && Directory.EnumerateDirectories(dir, "*.xcodeproj").Any())
                {
                    projectDir = dir;
                    break;
                }
            }
            return Path.GetRelativePath(projectDir, file).Replace('\\', '/');
        }
    }

    public static class GameCenterInfo
    {
        public const string Key = "UIRequiredDeviceCapabilities";
        public const string Value = "gamekit";
    }
}
