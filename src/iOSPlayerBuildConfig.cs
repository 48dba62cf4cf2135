/// <summary>
/// The iOS and tvOS player settings that the editor hands to the build program, read from
/// iOSPlayerBuildConfig.json in the settings folder. Paths are relative to the project folder.
/// </summary>
public class iOSPlayerBuildConfig
{
    public class CrashReportingSettings
    {
        public string SignedUrlSourceUrl;
        public string UploadToken;
        public string ProjectId;
    }

    public string EditorTrampoline;
    public bool AppendMode;
    public bool Simulator;
    public bool IPhoneEnabled;
    public bool IPadEnabled;
    public bool TvOSEnabled;
    public bool DebugConfig;
    public string TargetOSVersion;

    public string BundleVersion;
    public string BuildNumber;
    public string DisplayName;
    /// <summary>
    /// The array fields start as empty arrays, so a config made with new and never given them reads
    /// as having no entries rather than null.
    /// </summary>
    public string[] AvailableOrientationSet = new string[0];
    public bool IsIconPrerendered;
    public bool IsPersistentWifiRequired;
    public bool RequiresFullScreen;
    public bool IsStatusBarHidden;
    public string StatusBarStyle;
    public bool EnableProMotion;
    public string[] BackgroundMode = new string[0];
    public string CameraUsageDescription;
    public string LocationUsageDescription;
    public string MicrophoneUsageDescription;
    public int LoadingActivityIndicatorStyle;
    public bool RequiresARKitSupport;
    public bool TvOSRequireExtendedGameController;
    public bool AllowHttpDownloads;
    public string[] SupportedURLSchemes = new string[0];
    public bool AutomaticallyDetectAndAddCapabilities;

    // Launch screens: the types are iOSPlayerBuildProgram.iOSLaunchScreenType values, the colours
    // are red, green, blue and alpha from 0 to 1.
    public int IPhoneLaunchScreenType;
    public int IPadLaunchScreenType;
    public string IPhoneLaunchScreenCustomXibPath;
    public string IPadLaunchScreenCustomXibPath;
    public string IPhoneLaunchScreenCustomStoryboardPath;
    public string IPadLaunchScreenCustomStoryboardPath;
    /// <summary>
    /// Both colours default to opaque black, in the same red, green, blue, alpha order that
    /// LaunchScreenUpdater reads from background.
    /// </summary>
    public float[] IPhoneLaunchScreenBackgroundColor = { 0, 0, 0, 1 };
    public float[] IPadLaunchScreenBackgroundColor = { 0, 0, 0, 1 };
    public float IPhonePortraitWidth;
    public float IPhonePortraitHeight;
    public float IPhoneLandscapeWidth;
    public float IPhoneLandscapeHeight;
    public float IPadWidth;
    public float IPadHeight;
    public float LaunchScreenFillPct;
    public float LaunchScreenFillSize;

    public bool CrashOnUnhandledException;
    public bool LogObjCUncaughtExceptions;
    public bool EnableCrashReportAPI;
    /// <summary>
    /// Starts as an empty instance, so CrashReporting is not null on a new config, though its three
    /// strings are.
    /// </summary>
    public CrashReportingSettings CrashReporting = new CrashReportingSettings();
    public bool EnableInternalProfiler;
    public bool RenderExtraFrameOnPause;
    public bool ScriptCallOptimizationFastButNoExceptions;

    public string[] Frameworks = new string[0];
    public bool UseOnDemandResources;
    public string[] InitialInstallTags = new string[0];

    public bool SymlinkSources;
    public bool SymlinkTrampoline;
    public bool CopyPluginsCodeInsteadOfSymlink;

    public bool AutomaticallySignBuild;
    /// <summary>
    /// The team ID and both profile UUIDs start as empty strings, not null.
    /// </summary>
    public string AppleDeveloperTeamID = "";
    public string IOSManualProvisioningProfileUUID = "";
    public string TvOSManualProvisioningProfileUUID = "";
    public int IOSManualProvisioningProfileType;
    public int TvOSManualProvisioningProfileType;
}
