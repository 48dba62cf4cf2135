/*
 * Turns a finished player build into an iOS or tvOS Xcode project. It copies the editor's
 * trampoline template, writes generated headers, Info.plist, asset-catalog JSON, launch screens
 * and entitlements, and adds the prebuilt libraries, IL2CPP output and plugins. Each Setup method
 * schedules file targets through TextFile, CopyTool or FilesHelper and returns their paths. Most
 * of them also register files with one lazily loaded iOSXcodeProject, which all steps share. That
 * project must receive every file before SetupXCodeProject schedules its write, because the
 * XcodeProject getter throws afterwards. SetupPlayerBuild enforces this order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.Tools;
using NiceIO;
using Unity.IL2CPP.Bee.BuildLogic;
using UnityEditor.iOS;
using UnityEditor.iOS.Xcode;
using UnityEditor.iOS.Xcode.PBX;

public class iOSPlayerBuildProgram : PlayerBuildProgramLibrary.PlayerBuildProgramBase
{
    /// <summary>
    /// Build settings read once in the constructor. Almost every path and Setup method branches on
    /// its flags: tvOS, simulator, append mode and the symlink options.
    /// </summary>
    private iOSPlayerBuildConfig m_iOSConfig;
    public iOSPlayerBuildProgram(string[] args)
        : base(args)
    {
        m_iOSConfig = m_Context.InputData.Get<iOSPlayerBuildConfig>();
        // Installs MD5GUIDGenerator for the Xcode project library, so a GUID requested for a path
        // is derived from that path's hash. The same path then gets the same GUID on every build.
        // It is installed before XcodeProject is first loaded, because that project is created
        // lazily.
        PBXGUID.SetGuidGenerator(MD5GUIDGenerator);
    }

    #region NativeProgramLayout
    private NPath ContentsPath
    {
        get
        {
            // Player data goes into a Data folder inside the exported project; PlayerDataDir and
            // the Data/Managed copies below use this location.
            return $"{DestinationPath}/Data";
        }
    }

    protected override NPath PlayerDataDir => ContentsPath;
    protected override NPath PlayerLibDir => DestinationPath.Parent;
    protected override NPath PlayerPluginsDir => "";

    protected override NPath GeneratedCodeLibraryExtension { get { return ".so"; } }
    protected override string StreamingAssetsFolderName { get { return "Raw"; } }

    protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => null;

    protected override string Il2CppPlatformName { get { return "iOS"; } }
    protected override string LinkerArchitecture { get { return "x64"; } }
    protected override NPath BurstPluginSourcePath { get { return new NPath("Temp/StagingArea/Data/Plugins"); } }
    #endregion

    /// <summary>
    /// Engine code stripping is offered for device builds only; simulator builds turn it off.
    /// </summary>
    protected override bool SupportsEngineStripping { get { return !m_iOSConfig.Simulator; } }
    protected override string ArtifactsSubFolderName { get { return "iOS"; } }
    protected override string[] AdditionalCppFilesForIl2Cpp => new string[0];

    /// <summary>
    /// A new iOSFeatureChecks is built on each access, so FeatureValidator reads Features once and
    /// caches the result.
    /// </summary>
    protected override PlayerBuildProgramLibrary.FeatureChecks FeatureChecks { get { return new iOSFeatureChecks(m_iOSConfig); } }

    protected override string[] GetPlatformLinkXmls() =>
        new[] { $"{PlatformBuildTargetDir}/il2cpp/ios_il2cpp_link.xml" };

    /// <summary>
    /// Template project from the editor trampoline. It is loaded unless append mode finds an
    /// already exported project at DstProject.
    /// </summary>
    private NPath SrcProject { get { return m_iOSConfig.EditorTrampoline + "/Unity-iPhone.xcodeproj"; } }
    private NPath DstProject { get { return $"{DestinationPath}/Unity-iPhone.xcodeproj"; } }

    private iOSFeatureValidator m_FeatureValidator;
    /// <summary>
    /// Created on first use and then reused, so every macro, plist and entitlements decision in one
    /// build sees the same validated feature set.
    /// </summary>
    private iOSFeatureValidator FeatureValidator => m_FeatureValidator ?? (m_FeatureValidator = new iOSFeatureValidator(FeatureChecks.Features, m_FeaturesCheckedList));

    private iOSXcodeProject m_XcodeProject;
    private iOSXcodeProject XcodeProject
    {
        get
        {
            // Once SetupWriteProject has run, the project contents are frozen. A late add or read
            // fails loudly here instead of being silently left out of project.pbxproj.
            if (m_XcodeProject?.DidWriteProject ?? false)
                throw new InvalidOperationException("Trying to access xcode project after setting up writing of the project");

            // In append mode with an existing export, the destination project is loaded (second
            // argument true) so its contents are kept. Otherwise the trampoline template is
            // loaded. The choice is made once and cached.
            return m_XcodeProject ?? (m_XcodeProject = m_iOSConfig.AppendMode && DstProject.Exists()
                ? new iOSXcodeProject(DstProject, true)
                : new iOSXcodeProject(SrcProject, false));
        }
    }

    /// <summary>
    /// Registers the file with the Xcode project, then schedules whatever puts it at
    /// DestinationPath/destinationPath. Returns the target path, or null when nothing has to be
    /// written; SetupPlayerBuild drops the nulls.
    /// </summary>
    private NPath SetupTargetForInludedFile(IncludedFile file)
    {
        // Registration runs first and regardless of the source. Project-only entries (null
        // sourcePath, such as the Unity interface headers or a missing launch image) therefore
        // still appear in Xcode.
        XcodeProject.AddFile(file, m_iOSConfig.SymlinkSources, DestinationPath);
        if (file.sourcePath == null)
            return null;

        // The file is copied when it asks for no link, or when source symlinking is off in the
        // config even though a link was requested.
        if (file.symlinkType == SymlinkType.None || !m_iOSConfig.SymlinkSources)
        {
            if (file.sourcePath.DirectoryExists())
            {
                // Each file in a directory gets its own copy target. The first target is made to
                // depend on the rest, so returning that one path still pulls the whole directory
                // into the build.
                var res = PlayerBuildProgramLibrary.FilesHelper.SetupCopyOfExistingFilesInDirectory($"{DestinationPath}/{file.destinationPath}", file.sourcePath).ToArray();
                Backend.Current.AddDependency(res[0], res.Skip(1), DependencyKind.InputDependencies);
                return res[0];
            }
            return CopyTool.Instance().Setup($"{DestinationPath}/{file.destinationPath}", file.sourcePath);
        }

        if (file.symlinkType == SymlinkType.Symlink)
        {
            var destPath = (NPath)$"{DestinationPath}/{file.destinationPath}";
            // The link is relative to the link's own folder or absolute, as iOSXcodeProject
            // decides for this pair of paths.
            if (iOSXcodeProject.ShouldUseRelativeSymlinkForFile(file.sourcePath, destPath))
                return PlayerBuildProgramLibrary.FilesHelper.SetupSymlink(file.sourcePath.RelativeTo(destPath.Parent), destPath);
            else
                return PlayerBuildProgramLibrary.FilesHelper.SetupSymlink(file.sourcePath.MakeAbsolute(), destPath);
        }

        // Any remaining type, such as XcodeReference with symlinking on, needs no file on disk:
        // the project refers to the source where it lies.
        return null;
    }

    static private bool CheckPathExtension(NPath path, params string[] extensions)
    {
        // Rejects null, root paths and names with nothing before the extension. For example,
        // "Foo.framework" passes on to the extension test but ".framework" does not.
        if (path == null || path.IsRoot || string.IsNullOrEmpty(path.FileNameWithoutExtension)) return false;
        return path.HasExtension(extensions);
    }

    static internal bool IsiOSBundlePlugin(NPath path)
    {
        // Frameworks and bundles are folders on disk. SetupCopyPlugin checks this before recursing
        // into a plugin folder, so such a folder is added as one item instead.
        return CheckPathExtension(path, ".framework", ".bundle");
    }

    /// <summary>
    /// Wraps a non-plugin file in an IncludedFile. By default it goes to the framework target as a
    /// symlink.
    /// </summary>
    private NPath AddProjectFile(NPath srcPath, NPath dstPath, bool addToEmbeddedBinaries = false, string targetGUID = null, bool shouldAddToProject = true, SymlinkType symlinkType = SymlinkType.Symlink)
    {
        var file = new IncludedFile
        {
            sourcePath = srcPath,
            destinationPath = dstPath,
            shouldAddToEmbeddedBinaries = addToEmbeddedBinaries,
            shouldAddToProject = shouldAddToProject,
            symlinkType = symlinkType
        };
        // A Settings.bundle always goes to the main app target, whatever target the caller passed.
        if (srcPath != null && srcPath.FileName == "Settings.bundle")
            targetGUID = XcodeProject.MainTarget;
        file.targetGuid = targetGUID ?? XcodeProject.FrameworkTarget;
        return SetupTargetForInludedFile(file);
    }

    /// <summary>
    /// Example: ("Libraries", "Assets/Plugins/iOS/foo.mm") gives "Libraries/Plugins/iOS/foo.mm",
    /// and ("Frameworks", "Packages/com.x/Bar.framework") gives "Frameworks/com.x/Bar.framework".
    /// Any other path is appended whole.
    /// </summary>
    static internal string GetPluginDestinationPath(string destDir, NPath assetPath)
    {
        if (assetPath.IsChildOf("Assets"))
            return $"{destDir}/{assetPath.RelativeTo("Assets")}";
        if (assetPath.IsChildOf("Packages"))
            return $"{destDir}/{assetPath.RelativeTo("Packages")}";
        return $"{destDir}/{assetPath}";
    }

    static internal bool ShouldAddPluginToProject(NPath path)
    {
        // Only these kinds get shouldAddToProject true. Other plugin files are still placed under
        // Libraries with the flag false.
        return CheckPathExtension(path, ".a", ".m", ".mm", ".cpp", ".cc", ".c", ".h", ".xib", ".png", ".swift", ".storyboard");
    }

    private NPath AddProjectPlugin(NPath path, NPath absPath, string compileFlags, bool shouldAddToEmbeddedBinaries)
    {
        // None makes the plugin a copy. Without CopyPluginsCodeInsteadOfSymlink, source, xib and
        // storyboard files become Xcode references to the original, and everything else, such as
        // .a or .png, becomes a symlink.
        var symlinkType = SymlinkType.None;
        // user copy code instead for this extensions
        if (!m_iOSConfig.CopyPluginsCodeInsteadOfSymlink)
            symlinkType = absPath.HasExtension(".m", ".mm", ".cpp", ".cc", ".c", ".h", ".xib", ".swift", ".storyboard") ? SymlinkType.XcodeReference : SymlinkType.Symlink;

        // sourcePath is the absolute file on disk, while the destination comes from the asset path
        // with its Assets or Packages prefix removed.
        var file = new IncludedFile
        {
            sourcePath = absPath,
            destinationPath = GetPluginDestinationPath("Libraries", path),
            shouldAddToProject = ShouldAddPluginToProject(path),
            symlinkType = symlinkType,
            compileFlags = compileFlags,
            shouldAddToEmbeddedBinaries = shouldAddToEmbeddedBinaries,
            isPlugin = true,
            targetGuid = XcodeProject.FrameworkTarget,
        };
        return SetupTargetForInludedFile(file);
    }

    /// <summary>
    /// The ToArray in the middle runs every earlier step now, including base setup, which calls
    /// SetupCopyPlugin and adds project files. SetupXCodeProject, a plain call, then freezes
    /// XcodeProject. A project-changing step placed after it would throw. The lazy steps after it
    /// never touch the project.
    /// </summary>
    public override IEnumerable<NPath> SetupPlayerBuild()
    {
        return base.SetupPlayerBuild()
            // targets
            .Concat(SetupTrampoline())
            .Concat(SetupIl2CppSources())

            .Concat(SetupFeatureRegistration())
            .Concat(SetupFilesWithUpdatedCppDefines())
            .Concat(SetupLaunchScreenFiles())
            .Concat(SetupSplashScreenTvOS())
            .Concat(SetupInfoPlist())
            .Concat(SetupIcons())
            .Concat(SetupPluginPNGFiles())
            .Concat(SetupOnDemandResources())
            .Concat(SetupEntitlementsFile())
            .ToArray()
            .Concat(SetupXCodeProject())
            .Concat(SetupXCodeScheme())
            .Concat(SetupEditorBuildOutput())
            .Where(p => p != null);
    }

    /// <summary>
    /// Simulator builds link the player as a dynamic library. The same flag sets
    /// UNITY_USES_DYNAMIC_PLAYER_LIB and adds the DynamicLibEngineAPI files in SetupTrampoline.
    /// </summary>
    private string PlayerLibExtension { get { return m_iOSConfig.Simulator ? "dylib" : "a"; } }

    private NPath PlayerLibLocation
    {
        get
        {
            // Example: for a development device build without tvOS this gives
            // "{trampoline}/Libraries/libiPhone-lib-il2cpp-dev.a". A tvOS simulator build gives
            // "libunity-appletv-amd64-il2cpp.dylib" in the same folder.
            return LibraryLocationFor(m_iOSConfig.TvOSEnabled ? "libunity" : "libiPhone-lib",
                "",
                "-il2cpp",
                PlayerLibExtension);
        }
    }

    private IEnumerable<NPath> SetupPluginPNGFiles()
    {
        NPath iPhonePlugins = "Assets/Plugins/iOS";
        // Only the top level of Assets/Plugins/iOS is searched. Each PNG is symlinked into
        // Libraries and added to the framework target.
        foreach (NPath png in iPhonePlugins.FilesIfExists("*.png", false))
            yield return AddProjectFile(png, "Libraries/" + png.FileName, false, null, true, SymlinkType.Symlink);
    }

    private IEnumerable<NPath> SetupOnDemandResources()
    {
        NPath stagingData = PlayerBuildConfig.StagingArea + "/UnityData.xcassets";
        // The staged on-demand resource catalog is added to the main target only when the staging
        // folder has any content.
        if (stagingData.Contents(false).Any())
            yield return AddProjectFile(stagingData, "UnityData.xcassets", false, XcodeProject.MainTarget);
    }

    private IEnumerable<NPath> SetupXCodeProject()
    {
        // Schedules project.pbxproj. After this call the XcodeProject getter throws, so every
        // AddProjectFile and AddProjectPlugin must already have run.
        return XcodeProject.SetupWriteProject($"{DstProject}/project.pbxproj", FeatureValidator, m_Context.InputData);
    }

    static internal void ReplaceCppMacro(string[] lines, string name, string newValue)
    {
        // definition finds lines that #define any name beginning with name. definitionLine also
        // requires the name to end the line, or to be followed by whitespace and text not ending
        // in a backslash. So for name FOO, "#define FOOBAR 1" and multi-line macros continued with
        // a backslash are left unchanged.
        Regex definition = new Regex(@"^.*#\s*define\s+" + name);
        Regex definitionLine = new Regex(@"^.*#\s*define\s+" + name + @"(:?|\s|\s.*[^\\])$");

        for (int i = 0; i < lines.Length; ++i)
        {
            // The whole match is replaced, including anything before the # on that line. With
            // value "1", "  # define ENABLE_INTERNAL_PROFILER 0" becomes "#define
            // ENABLE_INTERNAL_PROFILER 1". Every matching line in the array is rewritten in place.
            if (definition.Match(lines[i]).Success)
                lines[i] = definitionLine.Replace(lines[i], "#define " + name + " " + newValue);
        }
    }

    /// <summary>
    /// Reads the header from the trampoline, sets each macro to 1 or 0 on a copy of its lines, and
    /// writes the result at the same relative path under DestinationPath, joined with "\n". These
    /// paths are on ShouldCopyTemplateFile's always-ignore list, so no plain template copy targets
    /// the same output.
    /// </summary>
    private NPath UpdateDefinesInFile(NPath path, Dictionary<string, bool> valuesToUpdate)
    {
        NPath sourcePath = $"{m_iOSConfig.EditorTrampoline}/{path}";
        string[] oldLines = sourcePath.ReadAllLines();
        string[] replacedLines = (string[])oldLines.Clone();
        foreach (var value in valuesToUpdate)
        {
            ReplaceCppMacro(replacedLines, value.Key, value.Value ? "1" : "0");
        }

        return TextFile.Setup(DestinationPath.Combine(path), replacedLines.SeparateWith("\n"));
    }

    /// <summary>
    /// Produces the three generated headers. Each flag becomes a 1 or 0 define, and macros missing
    /// from a header leave it unchanged.
    /// </summary>
    private IEnumerable<NPath> SetupFilesWithUpdatedCppDefines()
    {
        NPath crashReporterPath = "Classes/CrashReporter.h";
        Dictionary<string, bool> crashReporterPathMacros = new Dictionary<string, bool>
        {
            { "ENABLE_IOS_CRASH_REPORTING",  m_iOSConfig.CrashOnUnhandledException },
            { "ENABLE_OBJC_UNCAUGHT_EXCEPTION_HANDLER", m_iOSConfig.LogObjCUncaughtExceptions },
            { "ENABLE_CUSTOM_CRASH_REPORTER", m_iOSConfig.EnableCrashReportAPI || PlayerBuildConfig.Services.EnableCrashReporting },
            { "ENABLE_CRASH_REPORT_SUBMISSION", PlayerBuildConfig.Services.EnableCrashReporting }
        };
        yield return UpdateDefinesInFile(crashReporterPath, crashReporterPathMacros);

        NPath internalProfilerPath = "Classes/Unity/InternalProfiler.h";
        Dictionary<string, bool> profilerMacros = new Dictionary<string, bool>
        {
            { "ENABLE_INTERNAL_PROFILER", m_iOSConfig.EnableInternalProfiler }
        };
        yield return UpdateDefinesInFile(internalProfilerPath, profilerMacros);

        NPath preprocessorPath = "Classes/Preprocessor.h";
        Dictionary<string, bool> preprocesorMacros = new Dictionary<string, bool>
        {
            { "PLATFORM_TVOS", m_iOSConfig.TvOSEnabled },
            { "PLATFORM_IOS", !m_iOSConfig.TvOSEnabled },
            { "UNITY_USES_REMOTE_NOTIFICATIONS", FeatureValidator.RemoteNotifications },
            { "UNITY_USES_WEBCAM", FeatureValidator.Camera },
            { "UNITY_USES_MICROPHONE", FeatureValidator.Microphone },
            { "UNITY_USES_REPLAY_KIT", FeatureValidator.ReplayKit },
            { "UNITY_USES_DYNAMIC_PLAYER_LIB", m_iOSConfig.Simulator },
            { "UNITY_USES_LOCATION", FeatureValidator.Location },
            { "UNITY_USES_IAD", FeatureValidator.IAd },
            { "UNITY_USES_GLES", false },
            { "UNITY_SNAPSHOT_VIEW_ON_APPLICATION_PAUSE", m_iOSConfig.RenderExtraFrameOnPause },
            { "UNITY_DEVELOPER_BUILD", PlayerBuildConfig.Development },
        };
        // Most of these values come from the cached FeatureValidator. UNITY_USES_GLES is always
        // written as 0.
        yield return UpdateDefinesInFile(preprocessorPath, preprocesorMacros);
    }

    /// <summary>
    /// Stored as an int in the config and cast. The numbering is not sequential. Value 3 has no
    /// member here; it is named ImageAndBackground below and handled like Default.
    /// </summary>
    public enum iOSLaunchScreenType
    {
        Default = 0,
        ImageAndBackgroundRelative = 1,
        ImageAndBackgroundConstant = 4,
        CustomXib = 2,
        CustomStoryboard = 5,
    }

    private const iOSLaunchScreenType ImageAndBackground = (iOSLaunchScreenType)3;

    /// <summary>
    /// Returns the first path whose file exists, or null when none does. Callers list the most
    /// specific path first. In SetupLaunchScreenFiles a null becomes a project-only entry with no
    /// copy.
    /// </summary>
    private static NPath PickFirstExisting(params NPath[] sources) => sources.FirstOrDefault(p => p.FileExists());

    /// <summary>
    /// Maps an idiom to the idiom string of an Xcode asset catalog; any unlisted idiom gives
    /// "unknown".
    /// </summary>
    private static string GetDeviceIdiomForJson(ImageIdiom idiom)
    {
        switch (idiom)
        {
            case ImageIdiom.iPad: return "ipad";
            case ImageIdiom.iPhone: return "iphone";
            case ImageIdiom.AppleTV: return "tv";
            case ImageIdiom.iOSMarketing: return "ios-marketing";
            default: return "unknown";
        }
    }

    internal class IconJsonUpdater
    {
        /// <summary>
        /// Example: an iPhone icon of 60 by 60 at scale 3 becomes the entry size "60x60", idiom
        /// "iphone", scale "3x". The "info" and "properties" dictionaries are written even when the
        /// icon list is empty.
        /// </summary>
        internal static string CreateJsonString(List<Icon> icons, bool prerendered)
        {
            var document = new JsonDocument();
            document.indentString = "\t";

            var images = document.root.CreateArray("images");
            foreach (var icon in icons)
            {
                var element = images.AddDict();
                element.SetString("size", string.Format(CultureInfo.InvariantCulture, "{0}x{1}", icon.width, icon.height));
                element.SetString("idiom", GetDeviceIdiomForJson(icon.idiom));
                element.SetString("filename", icon.xcodefile);
                element.SetString("scale", string.Format("{0}x",  icon.scale));
            }

            var info = document.root.CreateDict("info");
            info.SetInteger("version", 1);
            info.SetString("author", "xcode");

            var properties = document.root.CreateDict("properties");
            properties.SetBoolean("pre-rendered", prerendered);

            return document.WriteToString();
        }
    }

    private IEnumerable<NPath> SetupIconsIOS()
    {
        var installedIcons = new List<Icon>();
        // The template's own AppIcon files are excluded from the trampoline copy, so this method
        // alone fills the folder.
        NPath iconsDstPath = $"{DestinationPath}/Unity-iPhone/Images.xcassets/AppIcon.appiconset/";
        foreach (Icon icon in Icon.types)
        {
            NPath iconDstPath = $"{iconsDstPath}/{icon.xcodefile}";

            if (IsIdiomEnabled(icon.idiom))
            {
                // A user icon from the staging area wins over the default one shipped in the build
                // target folder.
                NPath iconSrcPath = PickFirstExisting(
                    $"{PlayerBuildConfig.StagingArea}/{icon.xcodefile}",
                    $"{PlatformBuildTargetDir}/Icons/{icon.xcodefile}");

                // An icon with no source is left out of installedIcons, so Contents.json names
                // only files that are actually copied.
                if (iconSrcPath == null)
                    continue;

                yield return CopyTool.Instance().Setup(iconDstPath, iconSrcPath);
                installedIcons.Add(icon);
            }
        }

        // Contents.json is always written, even when no idiom is enabled and the image list is
        // empty.
        string json = IconJsonUpdater.CreateJsonString(installedIcons, m_iOSConfig.IsIconPrerendered);
        yield return TextFile.Setup($"{iconsDstPath}/Contents.json", json);
    }

    internal class SplashJsonUpdater
    {
        private static void AddSplashEntry(JsonElementArray entries, SplashScreen splash)
        {
            var dict = entries.AddDict();
            dict.SetString("orientation", splash.isPortrait ? "portrait" : "landscape");
            dict.SetString("idiom", GetDeviceIdiomForJson(splash.idiom));
            dict.SetString("filename", splash.xcodeFile);
            // minimum-system-version and subtype are written only when the splash defines them.
            // All other keys appear in every entry.
            if (splash.minOsVersion != null)
            {
                dict.SetString("minimum-system-version", splash.minOsVersion);
            }
            // tvOS subtypes
            if (splash.subtype != null)
                dict.SetString("subtype", splash.subtype);
            dict.SetString("extent", "full-screen");
            dict.SetString("scale", $"{splash.scale}x");
        }

        internal static string CreateJsonString(List<SplashScreen> splashes)
        {
            var document = new JsonDocument();
            document.indentString = "\t";
            var images = document.root.CreateArray("images");
            foreach (var splash in splashes)
                AddSplashEntry(images, splash);

            var info = document.root.CreateDict("info");
            info.SetInteger("version", 1);
            info.SetString("author", "xcode");
            return document.WriteToString();
        }
    }

    private IEnumerable<NPath> SetupSplashScreenTvOS()
    {
        // Only tvOS builds use this launch-image catalog. iOS uses the storyboards from
        // SetupLaunchScreenFiles.
        if (!m_iOSConfig.TvOSEnabled)
            yield break;

        var installedSplashes = new List<SplashScreen>();
        NPath splashesDstPath = $"{DestinationPath}/Unity-iPhone/Images.xcassets/LaunchImage.launchimage";
        foreach (SplashScreen splash in SplashScreen.tvOSTypes)
        {
            NPath splashDstPath = $"{splashesDstPath}/{splash.xcodeFile}";

            if (IsIdiomEnabled(splash.idiom))
            {
                // Falls back from the staged file to the default image in the player package's
                // SplashScreens folder, named by defaultSource.
                NPath splashSrcPath = PickFirstExisting(
                    $"{PlayerBuildConfig.StagingArea}/{splash.xcodeFile}",
                    $"{PlayerBuildConfig.PlayerPackage}/SplashScreens/{splash.defaultSource}");

                if (splashSrcPath != null)
                {
                    yield return CopyTool.Instance().Setup(splashDstPath, splashSrcPath);
                    installedSplashes.Add(splash);
                }
                // for tvOS it is reasonable to not generate splash screens for 4k and scaled 1080p
                else if (splash.idiom == ImageIdiom.AppleTV)
                    installedSplashes.Add(splash);
            }
        }

        string json = SplashJsonUpdater.CreateJsonString(installedSplashes);
        yield return TextFile.Setup($"{splashesDstPath}/Contents.json", json);
    }

    private IEnumerable<NPath> SetupIcons()
    {
        // tvOS has its own icons format
        if (m_iOSConfig.TvOSEnabled)
            return PlayerBuildProgramLibrary.FilesHelper.SetupCopyOfExistingFilesInDirectory($"{DestinationPath}/UnityImages.xcassets", PlayerBuildConfig.StagingArea + "/UnityImages.xcassets");

        return SetupIconsIOS();
    }

    /// <summary>
    /// Fills the iPhone storyboard template with the chosen size mode and background color. It
    /// writes the storyboard to m_Artifacts and records it and both images in splashScreenFiles for
    /// SetupLaunchScreenFiles to add.
    /// </summary>
    private void AddLaunchScreenFilesiPhoneWithBackground(iOSLaunchScreenType type, Dictionary<NPath, NPath> splashScreenFiles)
    {
        // Each orientation falls back from its own image to Shared.png, then to the transparent
        // image.
        NPath iPhonePortraitSplash = PickFirstExisting(
            $"{PlayerBuildConfig.StagingArea}/LaunchScreen-iPhonePortrait.png",
            $"{PlayerBuildConfig.StagingArea}/Shared.png",
            $"{PlayerBuildConfig.StagingArea}/LaunchScreenImage-transparent.png");
        NPath iPhoneLandscapeSplash = PickFirstExisting(
            $"{PlayerBuildConfig.StagingArea}/LaunchScreen-iPhoneLandscape.png",
            $"{PlayerBuildConfig.StagingArea}/Shared.png",
            $"{PlayerBuildConfig.StagingArea}/LaunchScreenImage-transparent.png");

        if (iPhoneLandscapeSplash == null)
        {
            // A missing image only warns when the allowed orientations include that orientation.
            // The build goes on, and the entry below is null.
            if (m_iOSConfig.AvailableOrientationSet.Where(o => o.Contains("UIInterfaceOrientationLandscape")).Count() > 0)
                EmitWarning("Landscape iPhone launch screen image not provided");
        }

        if (iPhonePortraitSplash == null)
        {
            if (m_iOSConfig.AvailableOrientationSet.Where(o => o.Contains("UIInterfaceOrientationPortrait")).Count() > 0)
                EmitWarning("Portrait iPhone launch screen image not provided");
        }

        var data = new LaunchScreenUpdater.XibWithBackgroundData();
        // Image sizes are copied into data only for orientations that have an image.
        if (iPhoneLandscapeSplash != null)
        {
            data.iPhoneLandscapeHeight = m_iOSConfig.IPhoneLandscapeHeight;
            data.iPhoneLandscapeWidth = m_iOSConfig.IPhoneLandscapeWidth;
        }
        if (iPhonePortraitSplash != null)
        {
            data.iPhonePortraitHeight = m_iOSConfig.IPhonePortraitHeight;
            data.iPhonePortraitWidth = m_iOSConfig.IPhonePortraitWidth;
        }
        data.background = m_iOSConfig.IPhoneLaunchScreenBackgroundColor;

        NPath iPhoneSrcPath;
        NPath splashPath = $"{PlatformBuildTargetDir}/SplashScreens";
        string content;
        if (type == iOSLaunchScreenType.ImageAndBackgroundRelative)
        {
            // Example: a LaunchScreenFillPct of 80 gives 0.8, used as both the landscape vertical
            // and the portrait horizontal relative size.
            float s = m_iOSConfig.LaunchScreenFillPct / 100.0f;
            data.iPhoneLandscapeRelativeVerticalSize = data.iPhonePortraitRelativeHorizontalSize = s;
            iPhoneSrcPath = $"{splashPath}/LaunchScreeniPhoneRelativeSize.storyboard";
            content = LaunchScreenUpdater.UpdateStringForBackgroundRelative(iPhoneSrcPath.ReadAllText(), data, ImageIdiom.iPhone);
        }
        else
        {
            // The constant mode passes LaunchScreenFillSize through unscaled, into the same two
            // dimensions as the relative mode.
            float s = m_iOSConfig.LaunchScreenFillSize;
            data.iPhoneLandscapeVerticalSize = data.iPhonePortraitHorizontalSize = s;
            iPhoneSrcPath = $"{splashPath}/LaunchScreeniPhoneConstantSize.storyboard";
            content = LaunchScreenUpdater.UpdateStringForBackgroundConstant(iPhoneSrcPath.ReadAllText(), data, ImageIdiom.iPhone);
        }

        // The storyboard is written under m_Artifacts first. The dictionary entry then has it
        // copied or linked into the project root under a fixed name.
        splashScreenFiles["LaunchScreen-iPhone.storyboard"] = TextFile.Setup($"{m_Artifacts}/LaunchScreen-iPhone.storyboard", content);
        splashScreenFiles["LaunchScreen-iPhonePortrait.png"] = iPhonePortraitSplash;
        splashScreenFiles["LaunchScreen-iPhoneLandscape.png"] = iPhoneLandscapeSplash;
    }

    /// <summary>
    /// iPad variant with one image for both orientations. It warns whenever the image is missing
    /// and sets only the vertical size.
    /// </summary>
    private void AddLaunchScreenFilesiPadWithBackground(iOSLaunchScreenType type, Dictionary<NPath, NPath> splashScreenFiles)
    {
        NPath iPadSplash = PickFirstExisting(
            $"{PlayerBuildConfig.StagingArea}/LaunchScreen-iPad.png",
            $"{PlayerBuildConfig.StagingArea}/Shared.png",
            $"{PlayerBuildConfig.StagingArea}/LaunchScreenImage-transparent.png");
        if (iPadSplash == null)
            EmitWarning("iPad launch screen image not provided");

        var data = new LaunchScreenUpdater.XibWithBackgroundData();
        if (iPadSplash != null)
        {
            data.iPadHeight = m_iOSConfig.IPadHeight;
            data.iPadWidth = m_iOSConfig.IPadWidth;
        }
        data.background = m_iOSConfig.IPadLaunchScreenBackgroundColor;

        NPath iPadSrcPath;
        NPath splashPath = $"{PlatformBuildTargetDir}/SplashScreens";
        string content;
        if (type == iOSLaunchScreenType.ImageAndBackgroundRelative)
        {
            // Example: a fill of 75 percent gives 0.75 as the iPad relative vertical size.
            data.iPadRelativeVerticalSize = m_iOSConfig.LaunchScreenFillPct / 100.0f;
            iPadSrcPath = $"{splashPath}/LaunchScreeniPadRelativeSize.storyboard";
            content = LaunchScreenUpdater.UpdateStringForBackgroundRelative(iPadSrcPath.ReadAllText(), data, ImageIdiom.iPad);
        }
        else
        {
            data.iPadVerticalSize = m_iOSConfig.LaunchScreenFillSize;
            iPadSrcPath = $"{splashPath}/LaunchScreeniPadConstantSize.storyboard";
            content = LaunchScreenUpdater.UpdateStringForBackgroundConstant(iPadSrcPath.ReadAllText(), data, ImageIdiom.iPad);
        }

        splashScreenFiles["LaunchScreen-iPad.storyboard"] = TextFile.Setup($"{m_Artifacts}/LaunchScreen-iPad.storyboard", content);
        splashScreenFiles["LaunchScreen-iPad.png"] = iPadSplash;
    }

    private void AddLaunchScreenFilesCustomStoryboardImpl(NPath sbPath, Dictionary<NPath, NPath> splashScreenFiles)
    {
        // Reads the storyboard as XML. For each image under top-level resources elements, it looks
        // for a file of that name in the storyboard's folder.
        var document = System.Xml.Linq.XElement.Load(sbPath.ToString());
        foreach (var device in document.Elements("resources"))
        {
            foreach (var image in device.Elements("image"))
            {
                var name = image.Attribute("name").Value;
                var path = new NPath($"{sbPath.Parent}/{name}");
                if (path.FileExists())
                    splashScreenFiles[new NPath(name)] = path;
                else
                {
                    EmitWarning($"Could not find '{name}' referenced in '{sbPath}', is it in the same directory?");
                }
            }
        }
    }

    /// <summary>
    /// Maps a destination relative to the project root to its source, filling iPhone, then iPad,
    /// then tvOS entries. Every entry is then added to the main app target.
    /// </summary>
    private IEnumerable<NPath> SetupLaunchScreenFiles()
    {
        Dictionary<NPath, NPath> splashScreenFiles = new Dictionary<NPath, NPath>();
        NPath splashScreensDir = $"{PlatformBuildTargetDir}/SplashScreens";
        // The default image for both devices: the staged Shared.png, else the build target's
        // default image.
        NPath defaultSplashScreen = PickFirstExisting(
            $"{PlayerBuildConfig.StagingArea}/Shared.png",
            $"{splashScreensDir}/LaunchScreenImage-default.png");

        if (m_iOSConfig.IPhoneEnabled)
        {
            // A value that matches no case adds nothing for the iPhone.
            iOSLaunchScreenType type = (iOSLaunchScreenType)m_iOSConfig.IPhoneLaunchScreenType;
            switch (type)
            {
                case iOSLaunchScreenType.Default:
                case ImageAndBackground:
                    // The default storyboard shows one image, so both orientation keys point at
                    // the same file, which may be null.
                    splashScreenFiles["LaunchScreen-iPhone.storyboard"] = $"{splashScreensDir}/LaunchScreeniPhoneDefault.storyboard";
                    splashScreenFiles["LaunchScreen-iPhonePortrait.png"] = defaultSplashScreen;
                    splashScreenFiles["LaunchScreen-iPhoneLandscape.png"] = defaultSplashScreen;
                    break;
                case iOSLaunchScreenType.ImageAndBackgroundRelative:
                case iOSLaunchScreenType.ImageAndBackgroundConstant:
                    AddLaunchScreenFilesiPhoneWithBackground(type, splashScreenFiles);
                    break;
                case iOSLaunchScreenType.CustomXib:
                    NPath xibPath = m_iOSConfig.IPhoneLaunchScreenCustomXibPath;
                    // A missing custom xib only warns, and no launch screen entry is added for the
                    // iPhone.
                    if (!xibPath.Exists())
                        EmitWarning("Custom xib file for iPhone does not exist");
                    else splashScreenFiles["LaunchScreen-iPhone.xib"] = xibPath;
                    break;
                case iOSLaunchScreenType.CustomStoryboard:
                    // The custom storyboard is copied under the fixed name, together with the
                    // images it references.
                    splashScreenFiles["LaunchScreen-iPhone.storyboard"] = m_iOSConfig.IPhoneLaunchScreenCustomStoryboardPath;
                    AddLaunchScreenFilesCustomStoryboardImpl(m_iOSConfig.IPhoneLaunchScreenCustomStoryboardPath, splashScreenFiles);
                    break;
            }
        }

        if (m_iOSConfig.IPadEnabled)
        {
            iOSLaunchScreenType type = (iOSLaunchScreenType)m_iOSConfig.IPadLaunchScreenType;
            switch (type)
            {
                case iOSLaunchScreenType.Default:
                case ImageAndBackground:
                    splashScreenFiles["LaunchScreen-iPad.storyboard"] = $"{splashScreensDir}/LaunchScreeniPadDefault.storyboard";
                    splashScreenFiles["LaunchScreen-iPad.png"] = defaultSplashScreen;
                    break;
                case iOSLaunchScreenType.ImageAndBackgroundRelative:
                case iOSLaunchScreenType.ImageAndBackgroundConstant:
                    AddLaunchScreenFilesiPadWithBackground(type, splashScreenFiles);
                    break;
                case iOSLaunchScreenType.CustomXib:
                    NPath xibPath = m_iOSConfig.IPadLaunchScreenCustomXibPath;
                    if (!xibPath.Exists())
                        EmitWarning("Custom xib file for iPad does not exist");
                    else splashScreenFiles["LaunchScreen-iPad.xib"] = xibPath;
                    break;
                case iOSLaunchScreenType.CustomStoryboard:
                    splashScreenFiles["LaunchScreen-iPad.storyboard"] = m_iOSConfig.IPadLaunchScreenCustomStoryboardPath;
                    AddLaunchScreenFilesCustomStoryboardImpl(m_iOSConfig.IPadLaunchScreenCustomStoryboardPath, splashScreenFiles);
                    break;
            }
        }

        if (m_iOSConfig.TvOSEnabled)
            splashScreenFiles["UnityImages.xcassets"] = null;

        foreach (var f in splashScreenFiles)
            yield return AddProjectFile(f.Value, f.Key, false, XcodeProject.MainTarget);
    }

    private bool IsIdiomEnabled(ImageIdiom type)
    {
        // The marketing icon is needed when either iPhone or iPad is on. Unknown idioms count as
        // disabled.
        if (type == ImageIdiom.iPhone) return m_iOSConfig.IPhoneEnabled;
        else if (type == ImageIdiom.iPad) return m_iOSConfig.IPadEnabled;
        else if (type == ImageIdiom.iOSMarketing) return m_iOSConfig.IPhoneEnabled || m_iOSConfig.IPadEnabled;
        else if (type == ImageIdiom.AppleTV) return m_iOSConfig.TvOSEnabled;
        else return false;
    }

    public static string ByteArrayToString(byte[] ba)
    {
        // Two uppercase hex digits per byte; for example {0x0A, 0xFF} gives "0AFF". The capacity
        // of 24 fits the 12 bytes that MD5GUIDGenerator passes.
        return ba.Aggregate(new StringBuilder(24), (sb, b) => sb.Append(b.ToString("X2"))).ToString();
    }

    string MD5GUIDGenerator(string path)
    {
        // A null path falls back to the library's default generator.
        if (path == null)
            return PBXGUID.DefaultGuidGenerator(path);

        using (var md5 = MD5.Create())
        {
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(path));
            // Uses the first 12 of the 16 MD5 bytes of the UTF-8 path, so the result is always 24
            // hex characters.
            return ByteArrayToString(hash.Take(12).ToArray());
        }
    }

    public static bool PathMatchesFilter(NPath path, NPath filter)
    {
        if (filter.FileName == "*")
            return path.IsChildOf(filter.Parent);

        return path == filter;
    }

    private bool ShouldCopyTemplateFile(NPath file)
    {
        // Paths are made relative to the trampoline root before filtering. The always-ignored
        // files are produced elsewhere in this program: patched headers, Info.plist, project file,
        // scheme, icons, launch image JSON, simulator-only engine API files and everything in
        // Libraries. So no two targets write one output.
        NPath projectRelativeFile = file.RelativeTo(m_iOSConfig.EditorTrampoline);
        // files outside the symlink trampoline ignore list don't need to be copied
        // as they will be symlinked
        if (new[]
        {
            // always ignore
            ".DS_Store",
            "Classes/CrashReporter.h",
            "Classes/DynamicLibEngineAPI-functions.h",
            "Classes/DynamicLibEngineAPI.mm",
            "Classes/Preprocessor.h",
            "Classes/Unity/InternalProfiler.h",
            "Info.plist",
            "Libraries/*",
            "Unity-iPhone.xcodeproj/project.pbxproj",
            "Unity-iPhone.xcodeproj/xcshareddata/xcschemes/Unity-iPhone.xcscheme",
            "Unity-iPhone/Images.xcassets/AppIcon.appiconset/*",
            "Unity-iPhone/Images.xcassets/LaunchImage.launchimage/Contents.json"
        }.Any(filter => PathMatchesFilter(projectRelativeFile, filter)))
            return false;

        // Append mode skips this limit and copies every file not always ignored.
        if (m_iOSConfig.SymlinkTrampoline && !m_iOSConfig.AppendMode)
        {
            if (!iOSXcodeProject.kSymlinkTrampolineIgnoreList.Any(filter => PathMatchesFilter(projectRelativeFile, filter)))
                return false;
        }
        return true;
    }

    private IEnumerable<NPath> SetupTrampoline()
    {
        var copyTargets = new List<NPath>();
        // Copies the trampoline template, filtered file by file through ShouldCopyTemplateFile.
        copyTargets.AddRange(PlayerBuildProgramLibrary.FilesHelper.SetupCopyOfExistingFilesInDirectory(DestinationPath, m_iOSConfig.EditorTrampoline, ShouldCopyTemplateFile));

        // libraries
        var filesToCopy = new Dictionary<NPath, NPath>
        {
            { $"Libraries/libiPhone-lib.{PlayerLibExtension}", PlayerLibLocation },
            { "Libraries/libil2cpp.a", LibIl2CppLocation },
            { "Libraries/baselib.a", BaselibLibraryLocation }
        };

        // Each library variant is placed under one fixed name; for example libil2cpp-dev-net40.a
        // becomes Libraries/libil2cpp.a. Each is added to the framework target with the default
        // symlink.
        foreach (var src in filesToCopy)
            copyTargets.Add(AddProjectFile(src.Value, src.Key));

        var dynamicLibFiles = new[] { "Classes/DynamicLibEngineAPI.mm", "Classes/DynamicLibEngineAPI-functions.h" };
        if (m_iOSConfig.Simulator)
            copyTargets.AddRange(dynamicLibFiles.Select(f => AddProjectFile($"{m_iOSConfig.EditorTrampoline}/{f}", f)));

        // link headers
        var headers = new[]
        {
            "Classes/Unity/IUnityInterface.h",
            "Classes/Unity/IUnityGraphics.h",
            "Classes/Unity/IUnityGraphicsMetal.h",
        };
        // A null source only registers these headers in the project; their files are not written
        // by this call.
        copyTargets.AddRange(headers.Select(f => AddProjectFile(null, f)));

        if (PlayerBuildConfig.Services.EnableCrashReporting)
        {
            var tools = new[]
            {
                "usymtool", "usymtoolarm64", "lzma"
            };
            // With crash reporting on, the symbol and compression tools are copied to the project
            // root from the editor's macOS tools folder.
            tools.ForEach(t => copyTargets.Add(CopyTool.Instance().Setup($"{DestinationPath}/{t}", $"{EditorConfig.EditorContentsPath}/Tools/macosx/{t}")));
        }

        // il2cpp conversion is handled in SetupIl2CppSources()
        copyTargets.AddRange(PlayerBuildProgramLibrary.FilesHelper.SetupCopyOfExistingFilesInDirectory($"{DestinationPath}/Libraries/libil2cpp", $"{PlatformBuildTargetDir}/il2cpp/libil2cpp"));
        // The libil2cpp and baselib source trees are copied, not linked, into Libraries.
        copyTargets.AddRange(PlayerBuildProgramLibrary.FilesHelper.SetupCopyOfExistingFilesInDirectory($"{DestinationPath}/Libraries/external/baselib", $"{PlatformBuildTargetDir}/il2cpp/external/baselib"));

        return copyTargets;
    }

    internal static void AddStringValueIfNotEmpty(PlistElementDict dict, string name, string value)
    {
        // A null or empty value writes nothing. In append mode an earlier value for that key
        // stays.
        if (!String.IsNullOrEmpty(value))
            dict.SetString(name, value);
    }

    private IEnumerable<NPath> SetupInfoPlist()
    {
        NPath plistOutput = $"{DestinationPath}/Info.plist";
        NPath plistTemplate = $"{m_iOSConfig.EditorTrampoline}/Info.plist";
        var doc = new PlistDocument();
        // Append mode edits the previously exported Info.plist so its other keys survive;
        // otherwise the template is parsed.
        if (m_iOSConfig.AppendMode && plistOutput.Exists())
            doc.ReadFromFile(plistOutput.ToString());
        else
            doc.ReadFromString(plistTemplate.ReadAllText());
        PlistElementDict rootDict = doc.root;
        rootDict.SetString("CFBundleShortVersionString", m_iOSConfig.BundleVersion);
        rootDict.SetString("CFBundleVersion", m_iOSConfig.BuildNumber);
        rootDict.SetString("CFBundleDisplayName", m_iOSConfig.DisplayName);

        if (!m_iOSConfig.TvOSEnabled)
        {
            // tvOS gets no orientation list.
            var orientations = rootDict.CreateArray("UISupportedInterfaceOrientations");
            foreach (var orientation in m_iOSConfig.AvailableOrientationSet)
                orientations.AddString(orientation);
        }

        // clear these values if they are set already in case we are in append mode
        rootDict.values.Remove("UILaunchStoryboardName");
        rootDict.values.Remove("UILaunchStoryboardName~ipad");
        rootDict.values.Remove("UILaunchStoryboardName~iphone");
        rootDict.values.Remove("UILaunchStoryboardName~ipod");
        if (!m_iOSConfig.TvOSEnabled)
        {
            // A custom xib gets no storyboard key. Example: with iPhone off and an iPad
            // storyboard, UILaunchStoryboardName and its ~ipad key are both LaunchScreen-iPad.
            bool hasIPhoneSplash = m_iOSConfig.IPhoneEnabled && m_iOSConfig.IPhoneLaunchScreenType != (int)iOSLaunchScreenType.CustomXib;
            bool hasIPadSplash = m_iOSConfig.IPadEnabled && m_iOSConfig.IPadLaunchScreenType != (int)iOSLaunchScreenType.CustomXib;
            if (hasIPhoneSplash)
            {
                rootDict.SetString("UILaunchStoryboardName", "LaunchScreen-iPhone");
                rootDict.SetString("UILaunchStoryboardName~iphone", "LaunchScreen-iPhone");
                rootDict.SetString("UILaunchStoryboardName~ipod", "LaunchScreen-iPhone");
            }
            if (hasIPadSplash)
            {
                if (!hasIPhoneSplash) rootDict.SetString("UILaunchStoryboardName", "LaunchScreen-iPad");
                rootDict.SetString("UILaunchStoryboardName~ipad", "LaunchScreen-iPad");
            }
        }

        rootDict.SetBoolean("UIPrerenderedIcon", m_iOSConfig.IsIconPrerendered);
        rootDict.SetBoolean("UIRequiresPersistentWiFi", m_iOSConfig.IsPersistentWifiRequired);
        rootDict.SetBoolean("UIRequiresFullScreen", m_iOSConfig.RequiresFullScreen);
        rootDict.SetBoolean("UIStatusBarHidden", m_iOSConfig.IsStatusBarHidden);
        rootDict.SetString("UIStatusBarStyle", m_iOSConfig.StatusBarStyle);
        rootDict.SetBoolean("CADisableMinimumFrameDuration", m_iOSConfig.EnableProMotion);
        rootDict.SetBoolean("CADisableMinimumFrameDurationOnPhone", m_iOSConfig.EnableProMotion);

        // With no background modes the key is removed, so append mode does not keep stale modes.
        if (m_iOSConfig.BackgroundMode.Length > 0)
        {
            PlistElementArray modes = rootDict.CreateArray("UIBackgroundModes");
            foreach (var mode in m_iOSConfig.BackgroundMode)
                modes.AddString(mode);
        }
        else
        {
            rootDict.values.Remove("UIBackgroundModes");
        }

        AddStringValueIfNotEmpty(rootDict, "NSCameraUsageDescription", m_iOSConfig.CameraUsageDescription);
        AddStringValueIfNotEmpty(rootDict, "NSLocationWhenInUseUsageDescription", m_iOSConfig.LocationUsageDescription);
        AddStringValueIfNotEmpty(rootDict, "NSMicrophoneUsageDescription", m_iOSConfig.MicrophoneUsageDescription);

        rootDict.SetInteger("Unity_LoadingActivityIndicatorStyle", m_iOSConfig.LoadingActivityIndicatorStyle);

        // Expects the plist to hold UIRequiredDeviceCapabilities as an array when ARKit support is
        // required.
        PlistElementArray capsArray = rootDict["UIRequiredDeviceCapabilities"] as PlistElementArray;
        if (m_iOSConfig.RequiresARKitSupport)
            capsArray.AddString("arkit");

        if (m_iOSConfig.TvOSEnabled)
        {
            PlistElementArray controllers = rootDict.CreateArray("GCSupportedGameControllers");
            var controller = controllers.AddDict();
            controller.SetString("ProfileName", m_iOSConfig.TvOSRequireExtendedGameController ? "ExtendedGamepad" : "MicroGamepad");
            // Controller user interaction is declared only when the micro gamepad profile is used.
            rootDict.SetBoolean("GCSupportsControllerUserInteraction", m_iOSConfig.TvOSRequireExtendedGameController ? false : true);
            rootDict.SetBoolean("GCSupportsMultipleMicroGamepads", true);
        }

        PlistElementDict transportSecurityDict = rootDict["NSAppTransportSecurity"] as PlistElementDict;
        // The dictionary is created only when HTTP is allowed. NSAllowsArbitraryLoads is then
        // reset from the config. Example: a dict holding only that key, with HTTP not allowed,
        // loses the key and is then removed as empty.
        if (transportSecurityDict == null && m_iOSConfig.AllowHttpDownloads)
            transportSecurityDict = rootDict.CreateDict("NSAppTransportSecurity");

        if (transportSecurityDict != null)
        {
            if (transportSecurityDict.values.ContainsKey("NSAllowsArbitraryLoads"))
                transportSecurityDict.values.Remove("NSAllowsArbitraryLoads");

            if (m_iOSConfig.AllowHttpDownloads)
                transportSecurityDict.SetBoolean("NSAllowsArbitraryLoads", true);

            if (transportSecurityDict.values.Count == 0)
            {
                rootDict.values.Remove("NSAppTransportSecurity");
            }
        }

        // All schemes go into one URL type with an empty name. With no schemes, any existing key
        // is removed.
        if (m_iOSConfig.SupportedURLSchemes.Length > 0)
        {
            PlistElementArray types = rootDict.CreateArray("CFBundleURLTypes");
            PlistElementDict firstType = types.AddDict();
            firstType.SetString("CFBundleURLName", "");
            PlistElementArray schemes = firstType.CreateArray("CFBundleURLSchemes");
            foreach (var scheme in m_iOSConfig.SupportedURLSchemes)
                schemes.AddString(scheme);
        }
        else
        {
            rootDict.values.Remove("CFBundleURLTypes");
        }

        rootDict.SetBoolean("CFBundleAllowMixedLocalizations", true);
        rootDict.SetBoolean("UIViewControllerBasedStatusBarAppearance", false);

        // The Game Center entry is appended to the existing array, or to a new one when the key is
        // absent.
        if (FeatureValidator.GameCenter && m_iOSConfig.AutomaticallyDetectAndAddCapabilities)
        {
            PlistElement entry = rootDict[GameCenterInfo.Key];
            if (entry == null)
            {
                entry = rootDict[GameCenterInfo.Key] = new PlistElementArray();
            }
            PlistElementArray arr = entry as PlistElementArray;
            arr.values.Add(new PlistElementString(GameCenterInfo.Value));
        }

        yield return TextFile.Setup(plistOutput, doc.WriteToString());
    }

    public IEnumerable<NPath> SetupFeatureRegistration()
    {
        // Generates RegisterFeatures.cpp, whose RegisterFeatures passes the validated gyroscope
        // and stylus flags to the engine as literal true or false. The matching header is copied
        // next to it.
        var w = new StringWriter();
        w.WriteLine("");
        w.WriteLine("#include \"RegisterFeatures.h\"");
        w.WriteLine("");
        w.WriteLine("extern \"C\" void UnityEnableGyroscope(bool value);");
        w.WriteLine("extern \"C\" void UnityEnableStylusTouch(bool value);");
        w.WriteLine("");
        w.WriteLine("void RegisterFeatures()");
        w.WriteLine("{");
        w.WriteLine("    UnityEnableGyroscope({0});", FeatureValidator.Gyroscope ? "true" : "false");
        w.WriteLine("    UnityEnableStylusTouch({0});", FeatureValidator.Stylus ? "true" : "false");
        w.WriteLine("}");
        w.WriteLine("");
        w.Close();

        yield return TextFile.Setup($"{DestinationPath}/Libraries/RegisterFeatures.cpp", w.ToString());
        yield return CopyTool.Instance().Setup($"{DestinationPath}/Libraries/RegisterFeatures.h", m_iOSConfig.EditorTrampoline + "/Libraries/RegisterFeatures.h");
    }

    private IEnumerable<NPath> SetupXCodeScheme()
    {
        NPath xcschemeSubPath = "xcshareddata/xcschemes/Unity-iPhone.xcscheme";
        NPath xcSchemeSourcePath = $"{SrcProject}/{xcschemeSubPath}";

        // Without a scheme in the trampoline project, no scheme is written.
        if (!xcSchemeSourcePath.FileExists())
            yield break;

        // Non-debug builds select the ReleaseForRunning configuration. Debug builds also turn on
        // Metal validation and Metal frame capture.
        string buildConfigName = m_iOSConfig.DebugConfig ? "Debug" : "ReleaseForRunning";
        var xcscheme = new XcScheme();
        xcscheme.ReadFromString(xcSchemeSourcePath.ReadAllText());
        xcscheme.SetBuildConfiguration(buildConfigName);

        if (m_iOSConfig.DebugConfig)
        {
            xcscheme.SetMetalValidationOnRun(XcScheme.MetalValidation.Enabled);
            xcscheme.SetFrameCaptureModeOnRun(XcScheme.FrameCaptureMode.Metal);
        }

        yield return TextFile.Setup($"{DstProject}/{xcschemeSubPath}", xcscheme.WriteToString());
    }

    private IEnumerable<NPath> SetupEntitlementsFile()
    {
        // Only runs when capabilities are detected automatically and push notifications or Game
        // Center are in use.
        if (m_iOSConfig.AutomaticallyDetectAndAddCapabilities)
        {
            NPath entitlementsFile = $"{PlayerBuildConfig.ProductName}.entitlements";
            bool needsEntitlements = FeatureValidator.RemoteNotifications || FeatureValidator.GameCenter;
            // When a previous export exists, an entitlements file already named in
            // CODE_SIGN_ENTITLEMENTS for any configuration is reused instead of
            // ProductName.entitlements.
            if (needsEntitlements && DestinationPath.DirectoryExists())
            {
                string entitlementsFileName = XcodeProject.GetBuildPropertyForAnyConfig(XcodeProject.BuildTargets, "CODE_SIGN_ENTITLEMENTS");
                if (entitlementsFileName != null)
                    entitlementsFile = entitlementsFileName;
            }

            if (FeatureValidator.RemoteNotifications ||
                FeatureValidator.GameCenter)
            {
                // Runs before the project write, because the capability manager reads the shared
                // XcodeProject.
                var capManager = new ProjectCapabilityManager(XcodeProject, $"{DestinationPath}/{entitlementsFile}", null, XcodeProject.MainTarget);
                if (FeatureValidator.RemoteNotifications)
                    capManager.AddPushNotifications(true);

                if (FeatureValidator.GameCenter)
                    capManager.AddGameCenter();

                // The file is written only when the manager produced entitlements.
                if (capManager.Entitlements != null)
                    yield return TextFile.Setup($"{DestinationPath}/{entitlementsFile}", capManager.Entitlements.WriteToString());
            }
        }
    }

    protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, PlayerBuildProgramLibrary.Data.Plugin plugin)
    {
        // Managed dlls and meta files are not placed in the Xcode project.
        if (pluginPath.HasExtension("dll"))
        {
            yield break; // do nothing for spcial files
        }

        if (pluginPath.HasExtension("meta"))
            yield break;

        if (pluginPath.DirectoryExists())
        {
            // A framework or bundle folder becomes one item under Frameworks. Its embedding
            // follows the plugin's AddToEmbeddedBinaries, false when the plugin is null.
            if (IsiOSBundlePlugin(pluginPath))
            {
                yield return AddProjectFile(pluginPath, GetPluginDestinationPath("Frameworks", plugin?.AssetPath != null ? plugin.AssetPath : pluginDest), plugin?.AddToEmbeddedBinaries ?? false);
            }
            else
            {
                // Other folders are walked one level at a time, extending pluginDest with each
                // child's relative path.
                foreach (var file in pluginPath.Contents(false))
                {
                    var res = SetupCopyPlugin(file, $"{pluginDest}/{file.RelativeTo(pluginPath)}", plugin);
                    foreach (var r in res)
                        yield return r;
                }
            }
        }
        else
        {
            // Single files go through AddProjectPlugin. The plugin's asset path is preferred over
            // pluginDest when set.
            yield return AddProjectPlugin(plugin?.AssetPath != null ? plugin.AssetPath : pluginDest, pluginPath.MakeAbsolute(),
                plugin?.CompileFlags, plugin?.AddToEmbeddedBinaries ?? false);
        }
    }

    private NPath SetupIl2CppOptions(NPath path)
    {
        var w = new StringWriter();
        // Writes Il2CppOptions.cpp, whose exported function reports the
        // ScriptCallOptimizationFastButNoExceptions choice as a C++ bool.
        w.WriteLine("bool il2cpp_no_exceptions = {0};", m_iOSConfig.ScriptCallOptimizationFastButNoExceptions ? "true" : "false");
        w.WriteLine("extern \"C\" bool Unity_il2cppNoExceptions() { return il2cpp_no_exceptions; }");
        return TextFile.Setup(path, w.ToString());
    }

    public IEnumerable<NPath> SetupIl2CppSources()
    {
        // adding sources
        var il2cppSetup = SetupIl2Cpp(GameAssemblyName);
        var sources = il2cppSetup.ConversionResult.GeneratedCode.Sources.ForAny();
        foreach (var path in sources)
        {
            // Generated sources are flattened into Classes/Native by file name and always copied.
            // Headers are copied but not marked as build inputs.
            yield return AddProjectFile(path, "Classes/Native/" + path.FileName, false, null, !path.HasExtension("h"), SymlinkType.None);
        }

        if (il2cppSetup.ConversionResult.MetadataFiles != null)
        {
            var metadata = il2cppSetup.ConversionResult.MetadataFiles.Files;
            foreach (var path in metadata)
                yield return CopyTool.Instance().Setup($"{DestinationPath}/Data/Managed/{path.Parent.FileName}/{path.FileName}", path);
        }


        yield return SetupIl2CppOptions($"{DestinationPath}/Libraries/Il2CppOptions.cpp");

        // machine.config is copied from the editor's Mono installation into Data/Managed.
        yield return CopyTool.Instance().Setup($"{DestinationPath}/Data/Managed/mono/4.0/machine.config", $"{EditorConfig.EditorContentsPath}/MonoBleedingEdge/etc/mono/4.0/machine.config");
    }

    private IEnumerable<NPath> SetupEditorBuildOutput()
    {
        // Copies the linker's report for the editor into Temp/EditorBuildOutput under its own file
        // name.
        yield return PlayerBuildProgramLibrary.FilesHelper.SetupCopyFile("Temp/EditorBuildOutput/" + LinkerToEditorData.FileName, LinkerToEditorData);
    }

    private NPath LibIl2CppLocation
    {
        get
        {
            // Example: a development build with debugging and incremental GC gives
            // "libil2cpp-dev-net40-debug-wbarriers.a" on device. The platform suffix comes before
            // these extras.
            string extraSuffix = "-net40";

            if (PlayerBuildConfig.Development && Il2CppConfig.AllowDebugging)
                extraSuffix += "-debug";

            if (Il2CppConfig.GcWBarrierValidation || Il2CppConfig.GcIncremental)
                extraSuffix += "-wbarriers";

            return LibraryLocationFor("libil2cpp", extraSuffix, extension: "a");
        }
    }

    private NPath BaselibLibraryLocation => LibraryLocationFor("baselib");

    private NPath LibraryLocationFor(string libname, string extraSuffix = "", string middleSuffix = "", string extension = "a")
    {
        // Builds "{trampoline}/Libraries/{libname}{platform}{extra}.{extension}". tvOS adds
        // "-appletv". Simulator adds "-amd64" and never "-dev". Device adds "-dev" for development
        // builds. Example: a development device build of baselib gives "baselib-dev.a".
        string platformSuffix = "";

        if (m_iOSConfig.TvOSEnabled)
            platformSuffix += "-appletv";

        if (m_iOSConfig.Simulator)
            platformSuffix += "-amd64" + middleSuffix;
        else
        {
            platformSuffix += middleSuffix;
            if (PlayerBuildConfig.Development) platformSuffix += "-dev";
        }

        return $"{m_iOSConfig.EditorTrampoline}/Libraries/{libname}{platformSuffix}{extraSuffix}.{extension}";
    }
}
