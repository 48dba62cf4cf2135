// Stand-in for the host's settings data classes, read from the settings folder's JSON files.
namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public string DestinationPath, StagingArea, PlayerPackage, ProductName, ApplicationIdentifier;
        public bool Development, UseNewInputSystem, InstallIntoBuildsFolder;
        public ServicesData Services = new ServicesData();
        public Plugin[] Plugins = new Plugin[0];

        public class ServicesData
        {
            public bool EnableCrashReporting;
        }
    }

    public class Plugin
    {
        public string AssetPath, CompileFlags;
        public bool AddToEmbeddedBinaries;
    }

    public class Il2CppConfig
    {
        public bool AllowDebugging, GcIncremental, GcWBarrierValidation;
    }
}

namespace BeeBuildProgramCommon.Data
{
    public class ConfigurationData
    {
        public string EditorContentsPath, UnitySourceCodePath, UnityVersion;
        public bool Batchmode;
        public VersionNumeric UnityVersionNumeric = new VersionNumeric();

        public class VersionNumeric
        {
            public int Release, Major, Minor;
        }
    }
}
