// Stand-in for the host's provisioning profile lookup: reads a locally installed .mobileprovision file
// (a signed blob with an XML plist inside) and tells its type.
using System;
using System.IO;
using System.Text;
using Claunia.PropertyList;

public enum ProvisioningProfileType { Automatic, Development, Distribution }

namespace UnityEditor.PlatformSupport
{
    public class ProvisioningProfile
    {
        public ProvisioningProfileType type;

        public static ProvisioningProfile FindLocalProfileByUUID(string uuid, string folder)
        {
            folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/MobileDevice/Provisioning Profiles");
            var path = Path.Combine(folder, uuid + ".mobileprovision");
            if (string.IsNullOrEmpty(uuid) || !File.Exists(path))
                return null;

            // Latin-1 keeps every byte, so the plist's bytes come back unchanged.
            var text = File.ReadAllText(path, Encoding.Latin1);
            int start = text.IndexOf("<?xml", StringComparison.Ordinal);
            int end = text.IndexOf("</plist>", StringComparison.Ordinal) + "</plist>".Length;
            var plist = (NSDictionary)PropertyListParser.Parse(Encoding.Latin1.GetBytes(text.Substring(start, end - start)));
            var taskAllow = (plist.ObjectForKey("Entitlements") as NSDictionary)?.ObjectForKey("get-task-allow") as NSNumber;
            return new ProvisioningProfile { type = taskAllow != null && taskAllow.ToBool() ? ProvisioningProfileType.Development : ProvisioningProfileType.Distribution };
        }
    }
}
