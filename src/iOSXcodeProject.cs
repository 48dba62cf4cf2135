/*
 * Wraps a Unity-generated Xcode project (project.pbxproj) so a player build can add files and
 * rewrite build settings for iOS or tvOS, device or simulator. The constructor loads the project,
 * resolves the main, framework and test target GUIDs plus the project GUID, and records old il2cpp
 * and launch-screen file references as removal candidates. Callers then pass each included file to
 * AddFile, which adds references, build entries and search paths and takes any re-included old
 * file off the removal set. SetupWriteProject must come last: it is an iterator, so none of its
 * work runs until it is enumerated. When it runs, it removes the remaining stale files, applies
 * frameworks, signing, compiler flags and crash-reporting phases, sorts the groups and yields the
 * serialized project text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Serialization;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using BeeBuildProgramCommon.Data;
using Bee.Core;
using Bee.Tools;
using UnityEditor.iOS.Xcode;
using UnityEditor.iOS.Xcode.Extensions;
using UnityEditor.iOS.Xcode.PBX;

public class iOSXcodeProject : PBXProject
{
    /// <summary>
    /// GUIDs of the three Unity targets and the project itself, resolved once in the constructor;
    /// the constructor throws if any of the three target GUIDs is missing, so later code never sees
    /// null here.
    /// </summary>
    private string m_MainTarget;
    private string m_FrameworkTarget;
    private string m_TestTarget;
    private string m_ProjectTarget;
    /// <summary>
    /// Framework, main and test targets; most per-target build settings in SetupWriteProject are
    /// written to all three through this array.
    /// </summary>
    private string[] m_BuildTargets;
    private string[] m_FrameworkAndTestTargets;
    private string[] m_MainAndTestTargets;
    /// <summary>
    /// Adds the project-level GUID to the three targets, for settings such as SDKROOT and
    /// SUPPORTED_PLATFORMS that must match at project and target level.
    /// </summary>
    private string[] m_AllProjectTargets;
    /// <summary>
    /// File references that already existed in the loaded project under Classes/Native, plus the
    /// listed launch-screen files, keyed by project path.
    /// </summary>
    private HashSet<NPath> m_OldFiles;
    /// <summary>
    /// Starts as a copy of m_OldFiles; AddFile takes out every path that is still included, and
    /// SetupWriteProject deletes whatever remains.
    /// </summary>
    private HashSet<NPath> m_FilesToRemove;
    /// <summary>
    /// Paths relative to the trampoline source root that SymlinkTrampoline leaves as copied files
    /// instead of pointing them at the source tree; matching is done by
    /// iOSPlayerBuildProgram.PathMatchesFilter, so entries ending in "*" depend on that method's
    /// pattern rules.
    /// </summary>
    internal static readonly NPath[] kSymlinkTrampolineIgnoreList =
    {
        new NPath("Classes/CrashReporter.h"),
        new NPath("Classes/Native/*"),
        new NPath("Classes/Prefix.pch"),
        new NPath("Classes/Preprocessor.h"),
        new NPath("Classes/RedefinePlatforms.h"),
        new NPath("Classes/UndefinePlatforms.h"),
        new NPath("Classes/Unity/InternalProfiler.h"),
        new NPath("Classes/Unity/IUnityGraphics.h"),
        new NPath("Classes/Unity/IUnityGraphicsMetal.h"),
        new NPath("Classes/Unity/IUnityInterface.h"),
        new NPath("Data/unity default resources"),
        new NPath("MainApp/*"),
        new NPath("process_symbols.sh"),
        new NPath("Unity-iPhone Tests/*"),
        new NPath("UnityFramework/*"),
    };

    /// <summary>
    /// The path argument is the .xcodeproj directory; project.pbxproj inside it is read either
    /// through the library's file reader (append mode) or from its text.
    /// </summary>
    public iOSXcodeProject(NPath path, bool appendMode)
    {
        var xcodeProjectPath = new NPath($"{path}/project.pbxproj");

        if (appendMode)
            ReadFromFile(xcodeProjectPath.ToString());
        else
            ReadFromString(xcodeProjectPath.ReadAllText());

        // The test target has no dedicated lookup, so its GUID is found by the name PBXProject
        // reports for it.
        m_MainTarget = GetUnityMainTargetGuid();
        m_FrameworkTarget = GetUnityFrameworkTargetGuid();
        m_TestTarget = TargetGuidByName(PBXProject.GetUnityTestTargetName());
        m_ProjectTarget = ProjectGuid();

        // Any of the three targets can be absent if someone deleted it in Xcode; continuing would
        // write settings against null GUIDs, so construction stops here.
        if (m_MainTarget == null || m_TestTarget == null || m_FrameworkTarget == null)
        {
            string error = string.Format(
                "Deletion any of the Unity Targets is not supported: Main Target:\"{0}\" Unity Test Target: \"{1}\" Unity Framework Target:\"{2}\"",
                m_MainTarget,
                m_TestTarget,
                m_FrameworkTarget);
            throw new Exception(error);
        }

        m_BuildTargets = new[] {m_FrameworkTarget, m_MainTarget, m_TestTarget};
        m_FrameworkAndTestTargets =  new[] { m_FrameworkTarget, m_TestTarget };
        m_MainAndTestTargets =  new[] { m_MainTarget, m_TestTarget };
        m_AllProjectTargets = new[] {m_FrameworkTarget, m_MainTarget, m_TestTarget, m_ProjectTarget};

        // Existing il2cpp output under Classes/Native is treated as stale unless the current build
        // includes it again.
        var oldIl2CppFiles = GetGroupChildrenFilesRefs("Classes/Native");
        var oldMainTargetFiles = new[]
        {
            "LaunchScreen-iPad.xib",
            "LaunchScreen-iPhone.xib",
            "LaunchScreen-iPhonePortrait.png",
            "LaunchScreen-iPhoneLandscape.png",
            "LaunchScreen-iPad.png",
            "LaunchScreen.storyboard",
        };

        // Both sources are turned into NPath values so that membership checks in AddFile compare
        // against file.destinationPath.
        m_OldFiles = new HashSet<NPath>(oldIl2CppFiles.Union(GetFileRefsByProjectPaths(oldMainTargetFiles)).ToNPaths());
        m_FilesToRemove = new HashSet<NPath>(m_OldFiles);

        // On a fresh project, FRAMEWORK_SEARCH_PATHS is reset to just $(inherited) before AddFile
        // appends framework directories; append mode keeps whatever is already there.
        if (!appendMode)
            SetBuildProperty(m_FrameworkAndTestTargets, "FRAMEWORK_SEARCH_PATHS", "$(inherited)");
    }

    public string[] BuildTargets { get { return m_BuildTargets; } }
    public string MainTarget { get { return m_MainTarget; } }
    public string FrameworkTarget { get { return m_FrameworkTarget; } }
    /// <summary>
    /// Becomes true only after SetupWriteProject's enumeration reaches its final step.
    /// </summary>
    public bool DidWriteProject { get; private set; }

    /// <summary>
    /// projectPath is optional; when it is null the file sits in the project at its destination
    /// path.
    /// </summary>
    private NPath GetProjectPath(IncludedFile file) => file.projectPath ?? file.destinationPath;

    /// <summary>
    /// Adds the directory holding the file to the named search-path setting of the framework and
    /// test targets. A relative path gets the given prefix; for example, "Plugins/iOS/libfoo.a"
    /// with "$(SRCROOT)" gives "$(SRCROOT)/Plugins/iOS". An absolute path keeps its parent as is.
    /// </summary>
    private void AddIncludeDirForFile(NPath relative, NPath path, string targetname)
    {
        var includeDir = path.Parent;
        if (path.IsRelative)
            includeDir = new NPath($"{relative}/{includeDir}");
        AddBuildProperty(m_FrameworkAndTestTargets, targetname, includeDir.ToString(SlashMode.Forward));
    }

    /// <summary>
    /// A relative symlink is used only when the source is under the current directory and the
    /// destination is under that directory's parent, so both ends share a root the relative path
    /// can walk across.
    /// </summary>
    public static bool ShouldUseRelativeSymlinkForFile(NPath srcPath, NPath dstPath)
    {
        return srcPath.IsChildOf(NPath.CurrentDirectory) && dstPath.IsChildOf(NPath.CurrentDirectory.Parent);
    }

    /// <summary>
    /// Absolute paths are stored as absolute references; relative ones are resolved against the
    /// project source root.
    /// </summary>
    private static PBXSourceTree GetSourceTreeForPath(NPath path) => !path.IsRelative ? PBXSourceTree.Absolute : PBXSourceTree.Source;

    private void Sort()
    {
        SortGroup(GroupsGetMainGroup(), new HashSet<string>());
    }

    /// <summary>
    /// Builds the key used to order a group's children. Groups get a "0_" prefix and files "1_", so
    /// subgroups sort ahead of files and each kind sorts by name and then path. A build-file GUID
    /// sorts under the file it refers to, and any GUID found nowhere falls back to the GUID itself.
    /// </summary>
    private string GUIDSortPath(string guid)
    {
        var group = GroupsGet(guid);

        if (group != null)
        {
            return "0_" + group.name + ":" + group.path;
        }

        var fileRef = FileRefsGet(guid);

        if (fileRef != null)
        {
            return "1_" + fileRef.name + ":" + fileRef.path;
        }

        var buildFile = BuildFilesGet(guid);
        if (buildFile != null)
        {
            fileRef = FileRefsGet(buildFile.fileRef);
            if (fileRef != null)
            {
                return "1_" + fileRef.name + ":" + fileRef.path;
            }
        }

        return guid;
    }

    /// <summary>
    /// Sorts the group's children in place and then recurses into child groups. sortedGuids marks
    /// each group after its sort, so a group reached a second time through another parent is
    /// neither sorted again nor walked again.
    /// </summary>
    private void SortGroup(PBXGroupData group, HashSet<string> sortedGuids)
    {
        if (sortedGuids.Contains(group.guid))
        {
            return;
        }

        group.children = new GUIDList(group.children.OrderBy(GUIDSortPath).ToList());

        sortedGuids.Add(group.guid);

        foreach (var childGuid in group.children)
        {
            var childGroup = GroupsGet(childGuid);
            if (childGroup != null)
            {
                SortGroup(childGroup, sortedGuids);
            }
        }
    }

    /// <summary>
    /// An unknown extension only produces a warning; the file is still processed.
    /// </summary>
    internal void AddFile(IncludedFile file, bool symLinkSources, NPath destinationPath)
    {
        if (!IsKnownExtension(file.destinationPath.Extension.ToLower()))
            PlayerBuildProgramBase.EmitWarning("Unknown file extension: " + file.destinationPath.Extension);

        // do not add symlink copy of libiPhone-lib.a since it would clash with the one generated by unity to "Libraries/libil2cpp/build/Debug|Release/libil2cpp.a"
        if (GetProjectPath(file) == "Libraries/libiPhone-lib.a")
        {
            // Returning early here drops the file entirely, which cannot satisfy a request for an
            // Xcode reference to it, so that combination fails.
            if (file.symlinkType == SymlinkType.XcodeReference)
                throw new Exception("SymlinkType.XcodeReference is not supported for libiPhone-lib.a");

            return;
        }

        // Starts as the destination path and is replaced below by the source location when the
        // file is to be referenced in place.
        var relativePathToAdd = file.destinationPath;
        // Files with shouldAddToProject false are copied by the build but never touched in the
        // project.
        if (file.shouldAddToProject)
        {
            // A re-included old file keeps its existing reference and build settings; only its
            // removal is cancelled.
            if (m_OldFiles.Contains(relativePathToAdd))
            {
                m_FilesToRemove.Remove(relativePathToAdd);
                return;
            }

            // Symlinked sources point the project at the original file rather than the copy, using
            // a relative path when ShouldUseRelativeSymlinkForFile allows it and an absolute one
            // otherwise.
            if (symLinkSources && file.symlinkType == SymlinkType.XcodeReference && file.sourcePath != null)
            {
                if (ShouldUseRelativeSymlinkForFile(file.sourcePath, destinationPath))
                    relativePathToAdd = file.sourcePath.RelativeTo(destinationPath);
                else
                    relativePathToAdd = file.sourcePath.MakeAbsolute();
            }

            if (file.destinationPath.HasExtension(".so", ".a"))
            {
                // Libraries placed directly in "Libraries" need no extra search path; any other
                // directory is added to LIBRARY_SEARCH_PATHS.
                if (relativePathToAdd.Parent != "Libraries")
                    AddIncludeDirForFile("$(SRCROOT)", relativePathToAdd, "LIBRARY_SEARCH_PATHS");
            }
            else if (file.destinationPath.HasExtension(".framework"))
            {
                AddIncludeDirForFile("$(PROJECT_DIR)", relativePathToAdd, "FRAMEWORK_SEARCH_PATHS");
            }

            // Note from UnityEditor.iOS.Xcode: The build file will be added to Frameworks or Resources group
            // depending on extension.
            var resultFileGuid = AddFile(relativePathToAdd.ToString(SlashMode.Forward), GetProjectPath(file).ToString(SlashMode.Forward), GetSourceTreeForPath(relativePathToAdd));

            // Looks for a build entry the target already has for this file reference.
            var buildFile = BuildFilesGetForSourceFile(file.targetGuid, resultFileGuid);
            // For plugins with an existing entry, the flags are replaced outright; every other
            // case goes through AddFileToBuildWithFlags.
            if (file.isPlugin && buildFile != null)
            {
                // Complete replacing of the compileFlags since could be customized in the plugin properties. 
                buildFile.SetCompileFlags(file.compileFlags);
            }
            else
            {
                AddFileToBuildWithFlags(file.targetGuid, resultFileGuid, file.compileFlags);
            }

            if (file.shouldAddToEmbeddedBinaries)
            {
                // Embeds the file through the main target, with the framework target GUID passed
                // as the extension's extra argument.
                PBXProjectExtensions.AddFileToEmbedFrameworks(this, GetUnityMainTargetGuid(), resultFileGuid, GetUnityFrameworkTargetGuid());
            }

            if (file.destinationPath.HasExtension(".swift")) {
                // By default Unity build uses the "legacy" Swift version, but since we add Swift sources, we need to configure the project to use modern Swift version.
                SetBuildProperty(m_FrameworkAndTestTargets, "SWIFT_VERSION", "5.0");
                SetBuildProperty(m_FrameworkAndTestTargets, "CLANG_ENABLE_MODULES", "YES");
                SetBuildProperty(m_FrameworkAndTestTargets, "ALWAYS_EMBED_SWIFT_STANDARD_LIBRARIES", "YES");
            }
        }
    }
    
    /// <summary>
    /// Frameworks the user listed explicitly are never touched here. Any other needed framework is
    /// added, weak or not, when shouldLink is true, and removed otherwise, so a project rewritten
    /// after a feature is disabled loses the framework again.
    /// </summary>
    private void SyncAdditionalNeededFramework(IEnumerable<string> userFrameworks, string nativeTargetGuid, bool shouldLink, string framework, bool weak)
    {
        if (!userFrameworks.Contains(framework))
        {
            if (shouldLink)
                AddFrameworkToProject(nativeTargetGuid, framework, weak);
            else
                RemoveFrameworkFromProject(nativeTargetGuid, framework);
        }
    }

    /// <summary>
    /// Only Distribution maps to "iPhone Distribution"; Development, Automatic and any other value
    /// give "iPhone Developer".
    /// </summary>
    private static string GetCodeSignIdentityValue(ProvisioningProfileType type)
    {
        var profileTypeKey = type == ProvisioningProfileType.Distribution ? "Distribution" : "Developer";
        // Make sure that this strings is in sync with UnityEditor.IOSStandalone.CodeSignIdentityDistributionName and UnityEditor.IOSStandalone.CodeSignIdentityDevelopmentName
        return $"iPhone {profileTypeKey}";
    }

    /// <summary>
    /// Checks are ordered so iPhone plus iPad gives "1,2" before the single-device cases; tvOS is
    /// considered only when neither iPhone nor iPad is enabled, and no enabled family is an error.
    /// </summary>
    private string GetTargetDeviceFamily(iOSPlayerBuildConfig iOSConfig)
    {
        if (iOSConfig.IPadEnabled && iOSConfig.IPhoneEnabled)
            return "1,2";
        else if (iOSConfig.IPhoneEnabled)
            return "1";
        else if (iOSConfig.IPadEnabled)
            return "2";
        else if (iOSConfig.TvOSEnabled)
            return "3";

        throw new Exception("Wrong target device family");
    }

    /// <summary>
    /// Points project references for trampoline Classes files at the trampoline source tree, so
    /// edits there reach the build without a copy. The source root and its Classes folder are
    /// appended to the framework target's header search paths, after any paths it already had.
    /// </summary>
    public void SymlinkTrampoline(NPath source, bool platformSupportsSymlink)
    {
        // We can't symlink on windows
        if (!platformSupportsSymlink)
            return;

        var ufguid = GetUnityFrameworkTargetGuid();

        SetBuildProperty(ufguid, "HEADER_SEARCH_PATHS", $"{GetBuildPropertyForAnyConfig(ufguid, "HEADER_SEARCH_PATHS")} {source} {source}/Classes");

        var trampolineClassesDirectory = new NPath($"{source}/Classes");
        // Walks every file under Classes recursively and matches each by its path relative to the
        // trampoline root, which is the same path the file has inside the project.
        foreach (var trampolineClass in trampolineClassesDirectory.Files(recurse: true))
        {
            var relPath = trampolineClass.RelativeTo(source);

            if (kSymlinkTrampolineIgnoreList.Any(filter => iOSPlayerBuildProgram.PathMatchesFilter(relPath, filter)))
            {
                continue;
            }

            var fileGuid = FindFileGuidByProjectPath(relPath.ToString());
            ReplaceFile(fileGuid, trampolineClass.ToString());
        }
    }

    /// <summary>
    /// Runs only when the returned sequence is enumerated, so every step below, including the
    /// removal of stale files, happens then and not at call time. It should be called after every
    /// AddFile call, because it deletes whatever is still listed in m_FilesToRemove.
    /// </summary>
    internal IEnumerable<NPath> SetupWriteProject(NPath targetFile, iOSFeatureValidator featureValidator, ObjectsFromDisk inputData)
    {
        var iOSConfig = inputData.Get<iOSPlayerBuildConfig>();
        var playerBuildConfig = inputData.Get<PlayerBuildConfig>();
        var editorConfig = inputData.Get<ConfigurationData>();
        var il2CppConfig = inputData.Get<Il2CppConfig>();

        SetBuildProperty(m_MainTarget, "PRODUCT_BUNDLE_IDENTIFIER", playerBuildConfig.ApplicationIdentifier);

        // Deletes old il2cpp and launch-screen references that no AddFile call claimed during this
        // build.
        foreach (var toRemove in m_FilesToRemove)
            RemoveFile(FindFileGuidByProjectPath(toRemove.ToString()));

        // Assembly-derived .dll.s files directly in the Libraries group are always removed from
        // the project.
        var asmFiles = GetGroupChildrenFiles("Libraries");

        foreach (var name in asmFiles)
        {
            if (name.EndsWith(".dll.s"))
                RemoveFile(FindFileGuidByProjectPath("Libraries/" + name));
        }

        var frameworks = iOSConfig.Frameworks;

        // User-listed frameworks are linked non-weak into the framework target; the checks below
        // then add or remove feature frameworks the user did not list.
        foreach (var framework in frameworks)
            AddFrameworkToProject(m_FrameworkTarget, framework, false);

        SyncAdditionalNeededFramework(frameworks, m_FrameworkTarget, featureValidator.GameCenter, "GameKit.framework", false);
        SyncAdditionalNeededFramework(frameworks, m_FrameworkTarget, featureValidator.ReplayKit, "ReplayKit.framework", true);
        SyncAdditionalNeededFramework(frameworks, m_FrameworkTarget, featureValidator.StoreKit, "StoreKit.framework", true);
        SyncAdditionalNeededFramework(frameworks, m_FrameworkTarget, featureValidator.Location, "CoreLocation.framework", false);

        // tvOS always links GameController strongly; on iOS it is linked weakly and only when
        // controllers or the new input system are used.
        if (iOSConfig.TvOSEnabled)
            SyncAdditionalNeededFramework(frameworks, m_FrameworkTarget, true, "GameController.framework", false);
        else
            SyncAdditionalNeededFramework(frameworks, m_FrameworkTarget, featureValidator.Controller || playerBuildConfig.UseNewInputSystem, "GameController.framework", true);

        // Simulator builds target x86_64 and device builds arm64, for all three targets.
        SetBuildProperty(m_BuildTargets, "ARCHS", iOSConfig.Simulator ? "x86_64" : "arm64");

        // The amount of TvOS setup for Xcode is disproportionately larger than iOS and might need some more explaining
        // At the time of writing Unity does not officially support TvOS - the amount of work from their side stops after Patching Xcode build settings (see Unity's own iOSXcodeBuildPostProcessor.cs).
        // Thus we need to do the remaining Project/Targets adjustmens to Framework, Main Unity Target and Test.
        //
        // Patching Target(Framework, Main Target and Test):
        // Patch TVOS_DEPLOYMENT_TARGET with our value, make sure IPHONEOS_DEPLOYMENT_TARGET is unset.
        //
        // Patching Project Wide settings:
        // Unpatch iOS SDK and subsequently restore and unify TVOS SDKROOT/ SUPPORTED_PLATFORMS for Simulator and device deploys.
        // We need to handle Unity different when it comes to managing SUPPORTED_PLATFORMS, since the xcodeproj file is in a bad state after generation
        if (iOSConfig.TvOSEnabled)
        {
            // Selects the tvOS SDK name, which becomes both SDKROOT and the sole
            // SUPPORTED_PLATFORMS value for the project and all targets.
            var targetPlatform = (!iOSConfig.Simulator) ? "appletvos" : "appletvsimulator";

            // The signing identity moves from the iphoneos SDK key to the appletvos one, since
            // tvOS builds never match the iphoneos condition.
            RemoveBuildProperty(m_BuildTargets, "CODE_SIGN_IDENTITY[sdk=iphoneos*]");
            SetBuildProperty(m_BuildTargets, "CODE_SIGN_IDENTITY[sdk=appletvos*]", "iPhone Developer");
            SetBuildProperty(m_AllProjectTargets, "SDKROOT", targetPlatform);
            // Removing first and then adding leaves SUPPORTED_PLATFORMS with exactly one value,
            // whatever the generated project held.
            RemoveBuildProperty(m_AllProjectTargets, "SUPPORTED_PLATFORMS");
            AddBuildProperty(m_AllProjectTargets, "SUPPORTED_PLATFORMS", targetPlatform);
            RemoveBuildProperty(m_BuildTargets, "IPHONEOS_DEPLOYMENT_TARGET");
            SetBuildProperty(m_BuildTargets, "TVOS_DEPLOYMENT_TARGET", iOSConfig.TargetOSVersion);
            // CoreMotion is taken off the framework and test targets, together with the
            // "-weak_framework CoreMotion" link flag pair.
            RemoveFrameworkFromProject(m_FrameworkTarget, "CoreMotion.framework");
            RemoveFrameworkFromProject(m_TestTarget, "CoreMotion.framework");
            RemoveBuildPropertyValueList(m_FrameworkAndTestTargets, "OTHER_LDFLAGS", new[] {"-weak_framework", "CoreMotion"});
        }
        else
        {
            // iOS uses the same one-value scheme for SDKROOT and SUPPORTED_PLATFORMS, with the
            // iPhone device or simulator SDK.
            var targetPlatform = (!iOSConfig.Simulator) ? "iphoneos" : "iphonesimulator";
            SetBuildProperty(m_AllProjectTargets, "SDKROOT", targetPlatform);
            RemoveBuildProperty(m_AllProjectTargets, "SUPPORTED_PLATFORMS");
            AddBuildProperty(m_AllProjectTargets, "SUPPORTED_PLATFORMS", targetPlatform);
            SetBuildProperty(m_BuildTargets, "IPHONEOS_DEPLOYMENT_TARGET", iOSConfig.TargetOSVersion);
        }

        SetBuildProperty(m_ProjectTarget, "PRODUCT_NAME_APP", playerBuildConfig.ProductName);
        SetBuildProperty(m_BuildTargets, "TARGETED_DEVICE_FAMILY", GetTargetDeviceFamily(iOSConfig));
        SetBuildProperty(m_BuildTargets, "UNITY_RUNTIME_VERSION", editorConfig.UnityVersion);
        SetBuildProperty(m_BuildTargets, "UNITY_SCRIPTING_BACKEND", "il2cpp");

        // Picks the manual profile UUID for the platform being built; used for both the
        // append-mode check and the manual signing settings.
        var provisionProfileUUid = iOSConfig.TvOSEnabled ? iOSConfig.TvOSManualProvisioningProfileUUID : iOSConfig.IOSManualProvisioningProfileUUID;
        var shouldOverwriteProvisioningSettings = true;

        // In append mode, an empty team ID with automatic signing, or an empty profile UUID with
        // manual signing, leaves existing signing settings alone so that a rebuild does not wipe
        // values set by hand in Xcode.
        if (iOSConfig.AppendMode)
        {
            // idempotency, only overwrite Provisioning profiles settings,if specified in BeeTarget or if using automatic profile and setting Apple Developer Team ID
            if (iOSConfig.AutomaticallySignBuild && iOSConfig.AppleDeveloperTeamID == "")
                shouldOverwriteProvisioningSettings = false;

            if (!iOSConfig.AutomaticallySignBuild && provisionProfileUUid == "")
                shouldOverwriteProvisioningSettings = false;
        }

        if (shouldOverwriteProvisioningSettings)
        {
            SetBuildProperty(m_MainAndTestTargets, "DEVELOPMENT_TEAM", iOSConfig.AppleDeveloperTeamID);

            if (!iOSConfig.AutomaticallySignBuild)
            {
                // An Automatic type is resolved from the locally installed profile when one is
                // found, and otherwise falls back to Development; an explicit type that differs
                // from the local profile is kept but triggers a warning.
                var provisioningProfileType = (ProvisioningProfileType)(iOSConfig.TvOSEnabled
                    ? iOSConfig.TvOSManualProvisioningProfileType
                    : iOSConfig.IOSManualProvisioningProfileType);
                var localProvisioningProfile = UnityEditor.PlatformSupport.ProvisioningProfile.FindLocalProfileByUUID(provisionProfileUUid, null);
                if (provisioningProfileType == ProvisioningProfileType.Automatic)
                {
                    if (localProvisioningProfile != null)
                        provisioningProfileType = localProvisioningProfile.type;
                    else
                        provisioningProfileType = ProvisioningProfileType.Development;
                }
                else if (localProvisioningProfile != null && provisioningProfileType != localProvisioningProfile.type)
                {
                    PlayerBuildProgramBase.EmitWarning(
                        $"The locally available provisioning profile {provisionProfileUUid} uses a {localProvisioningProfile.type} certificate, but it's type is set to {provisioningProfileType} in Player Settings.\nPlease make sure that the correct type is set or change it to Automatic");
                }

                SetBuildProperty(m_MainTarget, "PROVISIONING_PROFILE_APP", provisionProfileUUid);
                // The identity setting is keyed by SDK, for example
                // "CODE_SIGN_IDENTITY[sdk=iphoneos*]" with "iPhone Developer" for a Development
                // profile on iOS.
                SetBuildProperty(m_MainTarget, $"CODE_SIGN_IDENTITY[sdk={(iOSConfig.TvOSEnabled ? "appletvos" : "iphoneos")}*]", GetCodeSignIdentityValue(provisioningProfileType));
                SetTargetAttributes("ProvisioningStyle", "Manual");
            }
            else
            {
                SetBuildProperty(m_MainTarget, "PROVISIONING_PROFILE_APP", "Automatic");
                SetTargetAttributes("ProvisioningStyle", "Automatic");
                SetBuildProperty(m_MainTarget, "PROVISIONING_PROFILE_APP", "");
            }
        }
        SetBuildProperty(m_BuildTargets, "LD_GENERATE_MAP_FILE", "YES");

        // For the simulator, the static player library is replaced by the dylib, which gets a copy
        // phase on the framework target with code signing on copy.
        if (iOSConfig.Simulator)
        {
            SetBuildProperty(m_ProjectTarget, "ENABLE_BITCODE", "NO");
            RemoveFile(FindFileGuidByProjectPath("Libraries/libiPhone-lib.a"));
            var lib = FindFileGuidByProjectPath("Libraries/libiPhone-lib.dylib");
            var copyPhase = copyFiles[AddCopyFilesBuildPhase(m_FrameworkTarget, "Copy Shared Libraries", "", "6")];
            var copyFileData = FindFrameworkByFileGuid(copyPhase, lib);
            // The build entry is created only when the copy phase has none for the dylib yet, so
            // running again in append mode does not add a duplicate.
            if (copyFileData == null)
            {
                copyFileData = PBXBuildFileData.CreateFromFile(lib, false, null);
                BuildFilesAdd(m_FrameworkTarget, copyFileData);
                copyPhase.files.AddGUID(copyFileData.guid);
                copyFileData.codeSignOnCopy = true;
            }
        }

        // Initial-install tags are cleared and rebuilt from the config, so the list always matches
        // the current build.
        SetBuildProperty(m_MainTarget, "ENABLE_ON_DEMAND_RESOURCES", iOSConfig.UseOnDemandResources ? "YES" : "NO");
        RemoveBuildProperty(m_MainTarget, "ON_DEMAND_RESOURCES_INITIAL_INSTALL_TAGS");
        foreach (var initialInstallTag in iOSConfig.InitialInstallTags)
            AddBuildProperty(m_MainTarget, "ON_DEMAND_RESOURCES_INITIAL_INSTALL_TAGS", initialInstallTag);

        // Each flag goes either into an add list or into a remove list; UpdateBuildProperty
        // applies both, so rewriting an existing project flips flags set by a previous run. For
        // example, a device build after a simulator build removes "-DTARGET_IPHONE_SIMULATOR=1"
        // and the dynamic_lookup linker flag.
        var cflagsToAdd = new List<string>();
        var cflagsToRemove = new List<string>();
        var ldflagsToAdd = new List<string>();
        var ldflagsToRemove = new List<string>();
        {
            var simulatorFlag = !iOSConfig.TvOSEnabled ? "TARGET_IPHONE_SIMULATOR" : "TARGET_TVOS_SIMULATOR";
            if (iOSConfig.Simulator)
            {
                cflagsToAdd.Add($"-D{simulatorFlag}=1");
                ldflagsToAdd.Add($"-Wl,-undefined,dynamic_lookup");
            }
            else
            {
                cflagsToRemove.Add($"-D{simulatorFlag}=1");
                ldflagsToRemove.Add($"-Wl,-undefined,dynamic_lookup");
            }

            if (iOSConfig.Simulator)
            {
                ldflagsToAdd.Add($"-Wl,-exported_symbol,_il2cpp_*");
            }
            else
            {
                ldflagsToRemove.Add($"-Wl,-exported_symbol,_il2cpp_*");
            }

            cflagsToAdd.Add($"-fno-strict-overflow");
            cflagsToAdd.Add($"-DNET_4_0");
            cflagsToAdd.Add($"-DRUNTIME_IL2CPP=1");
            cflagsToAdd.Add($"-DBASELIB_INLINE_NAMESPACE=il2cpp_baselib");

            if (playerBuildConfig.Development && il2CppConfig.AllowDebugging)
                cflagsToAdd.Add($"-DIL2CPP_MONO_DEBUGGER=1");

            // Write-barrier validation enables both barrier defines and drops the time slice;
            // incremental GC enables plain barriers with a time slice of 3 and drops strict
            // barriers; otherwise all three are removed.
            if (il2CppConfig.GcWBarrierValidation)
            {
                cflagsToAdd.Add($"-DIL2CPP_ENABLE_WRITE_BARRIERS=1");
                cflagsToAdd.Add($"-DIL2CPP_ENABLE_STRICT_WRITE_BARRIERS=1");
                cflagsToRemove.Add($"-DIL2CPP_INCREMENTAL_TIME_SLICE=3");
            }
            else if (il2CppConfig.GcIncremental)
            {
                cflagsToAdd.Add($"-DIL2CPP_ENABLE_WRITE_BARRIERS=1");

                cflagsToRemove.Add($"-DIL2CPP_ENABLE_STRICT_WRITE_BARRIERS=1");
                cflagsToAdd.Add($"-DIL2CPP_INCREMENTAL_TIME_SLICE=3");
            }
            else
            {
                cflagsToRemove.Add($"-DIL2CPP_ENABLE_WRITE_BARRIERS=1");
                cflagsToRemove.Add($"-DIL2CPP_ENABLE_STRICT_WRITE_BARRIERS=1");
                cflagsToRemove.Add($"-DIL2CPP_INCREMENTAL_TIME_SLICE=3");
            }

            // Passes the editor's numeric version components as preprocessor defines.
            cflagsToAdd.Add($"-DUNITY_VERSION_VER={editorConfig.UnityVersionNumeric.Release}");
            cflagsToAdd.Add($"-DUNITY_VERSION_MAJ={editorConfig.UnityVersionNumeric.Major}");
            cflagsToAdd.Add($"-DUNITY_VERSION_MIN={editorConfig.UnityVersionNumeric.Minor}");

            if (iOSConfig.UseOnDemandResources)
                cflagsToAdd.Add($"-DENABLE_IOS_ON_DEMAND_RESOURCES");
            else
                cflagsToRemove.Add($"-DENABLE_IOS_ON_DEMAND_RESOURCES");
        }

        // Compiler and linker flag changes are applied to the framework target only.
        UpdateBuildProperty(m_FrameworkTarget, "OTHER_CFLAGS", cflagsToAdd.ToArray(), cflagsToRemove.ToArray());
        UpdateBuildProperty(m_FrameworkTarget, "OTHER_LDFLAGS", ldflagsToAdd.ToArray(), ldflagsToRemove.ToArray());

        {
            // il2cpp runtime cpp is full of badimplicit conversion warnings, suppress them.
            var warnAdd = new[]
            {
                "-Wno-missing-declarations",
            };
            var warnRemove = new string[] { };
            UpdateBuildProperty(m_FrameworkTarget, "WARNING_CFLAGS", warnAdd, warnRemove);
        }

        // il2cpp and baselib include paths, with the baselib platform folder chosen by tvOS or
        // iOS; UpdateBuildProperty is given these paths to add and nothing to remove.
        var il2cppHeaderPaths = new List<string>();
        il2cppHeaderPaths.Add($@"$(SRCROOT)/Classes/Native");
        il2cppHeaderPaths.Add($@"$(SRCROOT)/Libraries/bdwgc/include");
        il2cppHeaderPaths.Add($@"$(SRCROOT)/Libraries/libil2cpp/include");
        il2cppHeaderPaths.Add($@"$(SRCROOT)/Libraries/libil2cpp/include/pch");
        il2cppHeaderPaths.Add($@"$(SRCROOT)/Libraries/external/baselib/Include");

        if (iOSConfig.TvOSEnabled)
            il2cppHeaderPaths.Add($@"$(SRCROOT)/Libraries/external/baselib/Platforms/TvOS/Include");
        else
            il2cppHeaderPaths.Add($@"$(SRCROOT)/Libraries/external/baselib/Platforms/IOS/Include");

        SetBuildProperty(m_FrameworkTarget, "GCC_ENABLE_CPP_EXCEPTIONS", "YES");
        UpdateBuildProperty(m_FrameworkTarget, "HEADER_SEARCH_PATHS", il2cppHeaderPaths, null);

        // Symbol-upload setup runs only when crash reporting is enabled and a signed URL source is
        // configured.
        if (playerBuildConfig.Services.EnableCrashReporting && !string.IsNullOrEmpty(iOSConfig.CrashReporting.SignedUrlSourceUrl))
        {
            // Script phases are looked up by name first, so repeated runs add each phase at most
            // once per target.
            if (ShellScriptByName(m_MainTarget, "Unity Process symbols for Unity-iPhone") == null)
            {
                AddShellScriptBuildPhase(
                    m_MainTarget,
                    "Unity Process symbols for Unity-iPhone",
                    "/bin/sh",
                    @"""$PROJECT_DIR/process_symbols.sh""",
                    new List<string>{@"$DWARF_DSYM_FOLDER_PATH/$DWARF_DSYM_FILE_NAME/Contents/Resources/DWARF/$EXECUTABLE_NAME"});
            }

            if (ShellScriptByName(m_FrameworkTarget, "Unity Process symbols for UnityFramework") == null)
            {
                AddShellScriptBuildPhase(
                    m_FrameworkTarget,
                    "Unity Process symbols for UnityFramework",
                    "/bin/sh",
                    @"""$PROJECT_DIR/process_symbols.sh""",
                    new List<string>{@"$DWARF_DSYM_FOLDER_PATH/$DWARF_DSYM_FILE_NAME/Contents/Resources/DWARF/$EXECUTABLE_NAME"});
            }

            SetBuildProperty(m_AllProjectTargets, "USYM_UPLOAD_AUTH_TOKEN", iOSConfig.CrashReporting.UploadToken);
            SetBuildProperty(m_AllProjectTargets, "UNITY_CLOUD_PROJECT_ID", iOSConfig.CrashReporting.ProjectId);
            SetBuildProperty(m_AllProjectTargets, "USYM_UPLOAD_URL_SOURCE", iOSConfig.CrashReporting.SignedUrlSourceUrl);
            SetBuildProperty(m_AllProjectTargets, "DEBUG_INFORMATION_FORMAT", "dwarf-with-dsym");
            if (editorConfig.Batchmode)
                SetBuildProperty(m_AllProjectTargets, "SYNCHRONOUS_SYMBOL_PROCESSING", "TRUE");
        }

        // Building from engine source adds a reference to the platform's Xcode project and a
        // script phase that runs the jam build with per-configuration arguments.
        if (playerBuildConfig.InstallIntoBuildsFolder)
        {
            string xcodeSourceProject = "", targetName = "";
            var cpuArchitecture = iOSConfig.Simulator ? "X64" : "";

            if (iOSConfig.TvOSEnabled)
            {
                xcodeSourceProject = "AppleTV";
                targetName = "tvOSPlayer";
            }
            else
            {
                xcodeSourceProject = "iOS";
                targetName = "iOSPlayer";
            }

            PBXProjectExtensions.AddExternalProjectDependency(
                this,
                $"../../../../Projects/Xcode/{xcodeSourceProject}.xcodeproj",
                $"{xcodeSourceProject}.xcodeproj",
                PBXSourceTree.Source);
            // Inserting the script at index 0 makes the source build the first phase of the
            // framework target.
            InsertShellScriptBuildPhase(0, m_FrameworkTarget, "SourceBuild", "/bin/sh", string.Join("\n", new[]
            {
                "echo 'Building with ' ${BUILDARGS}",
                $"perl ../../../../jam.pl ${{BUILDARGS}}",
            }));

            foreach (var targetGUID in m_BuildTargets)
            {
                foreach (var configName in BuildConfigNames())
                {
                    var configGuid = BuildConfigByName(targetGUID, configName);
                    var name = targetName;
                    name += cpuArchitecture;
                    // Debug configurations build "debug" only for development builds; everything
                    // else builds "release". For example, a non-development simulator build in a
                    // Release configuration gets "iOSPlayerX64NoDevelopment -sCONFIG=release".
                    var config = configName.Contains("Debug") && playerBuildConfig.Development ? "debug" : "release";
                    if (configName.Contains("Release") && !playerBuildConfig.Development)
                        name += "NoDevelopment";

                    SetBuildPropertyForConfig(configGuid, "BUILDARGS", $"{name} -sCONFIG={config}");
                }
            }
        }

        // Trampoline symlinking is skipped in append mode and on Windows hosts; the source path is
        // inside the engine source checkout.
        if (!iOSConfig.AppendMode && iOSConfig.SymlinkTrampoline)
            SymlinkTrampoline(editorConfig.UnitySourceCodePath + "/PlatformDependent/iPhonePlayer/Trampoline", platformSupportsSymlink: !HostPlatform.IsWindows);

        // Sorting happens after every change so the written groups come out in a stable order.
        Sort();
        DidWriteProject = true;

        // The project is serialized only at this point, after all edits above have been applied.
        yield return TextFile.Setup(targetFile, WriteToString());
    }
}
