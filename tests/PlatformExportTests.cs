/*
 * Runs full exports through ExportRun and checks the resulting library files, headers, Info.plist
 * and Xcode project for a simulator build and a tvOS-only build. Each test sets iOS options, runs
 * once, then reads files and build properties from the generated project. The simulator test then
 * reruns on the same output as an appended device export, to show that the simulator-only flags
 * are removed rather than left behind.
 */
using UnityEditor.iOS;
using Xunit;

public class PlatformExportTests
{
    /// <summary>
    /// Returns the contents of the player library, libil2cpp.a and baselib.a under Libraries/, in
    /// that order and joined by spaces, so that a single equality check shows which variant was
    /// copied under each generic name.
    /// </summary>
    static string Libraries(ExportRun run, string player) =>
        string.Join(" ", new[] { player, "libil2cpp.a", "baselib.a" }.Select(l => run.Read("Libraries/" + l)));

    [Fact]
    public void SimulatorExportLinksTheDylib()
    {
        using var run = new ExportRun();
        run.NameLibraries();
        run.iOS(c => c["Simulator"] = true);
        run.Run();

        // A simulator export puts the amd64 dylib variant where the player library goes, and the
        // amd64 builds of the other two libraries.
        Assert.Equal("libiPhone-lib-amd64-il2cpp.dylib libil2cpp-amd64-net40.a baselib-amd64.a", Libraries(run, "libiPhone-lib.dylib"));
        Assert.Contains("UNITY_USES_DYNAMIC_PLAYER_LIB 1", run.Read("Classes/Preprocessor.h"));
        var project = run.Project();
        var fw = project.GetUnityFrameworkTargetGuid();
        string Get(string target, string name) => project.GetBuildPropertyForAnyConfig(target, name);
        foreach (var file in new[] { "Classes/DynamicLibEngineAPI.mm", "Classes/DynamicLibEngineAPI-functions.h" })
            Assert.True(run.Exists(file) && project.FindFileGuidByProjectPath(file) != null, file);
        // The static player library must not be referenced at all when the dylib is used.
        Assert.Null(project.FindFileGuidByProjectPath("Libraries/libiPhone-lib.a"));
        Assert.Equal("x86_64 iphonesimulator", $"{Get(fw, "ARCHS")} {Get(fw, "SUPPORTED_PLATFORMS")}");
        Assert.Equal("iphonesimulator NO", $"{Get(project.ProjectGuid(), "SDKROOT")} {Get(project.ProjectGuid(), "ENABLE_BITCODE")}");
        // The test relies on this call giving back the phase the export already created; a new
        // phase would hold no files, and Assert.Single would fail.
        var phase = project.copyFiles[project.AddCopyFilesBuildPhase(fw, "Copy Shared Libraries", "", "6")];
        Assert.Single(phase.files);
        Assert.True(project.FindFrameworkByFileGuid(phase, project.FindFileGuidByProjectPath("Libraries/libiPhone-lib.dylib")).codeSignOnCopy);
        Assert.Contains("-DTARGET_IPHONE_SIMULATOR=1", Get(fw, "OTHER_CFLAGS"));
        // The framework target must resolve undefined symbols at load time and export every
        // _il2cpp_ symbol, and these flags must come last in the linker flags.
        Assert.EndsWith("-Wl,-undefined,dynamic_lookup -Wl,-exported_symbol,_il2cpp_*", Get(fw, "OTHER_LDFLAGS"));

        // A device export appended afterwards takes them out again.
        run.iOS(c => { c["Simulator"] = false; c["AppendMode"] = true; });
        // The whole project text is searched, so none of the three flags may remain in any target
        // or configuration.
        run.Run();
        foreach (var gone in new[] { "SIMULATOR=1", "dynamic_lookup", "exported_symbol" })
            Assert.DoesNotContain(gone, run.ProjectText);
    }

    [Fact]
    public void TvOSExport()
    {
        using var run = new ExportRun();
        run.NameLibraries();
        // Both iPhone and iPad are switched off, so tvOS is the only platform enabled.
        run.iOS(c => { c["TvOSEnabled"] = true; c["IPhoneEnabled"] = false; c["IPadEnabled"] = false; });
        run.WriteFile("Temp/StagingArea/UnityImages.xcassets/Contents.json", "{}");
        run.WriteFile("Temp/StagingArea/LaunchScreen-tvOS.png", "staged");
        run.Run();

        // With tvOS, the static player library is used, and all three libraries come from their
        // appletv variants.
        Assert.Equal("libunity-appletv-il2cpp.a libil2cpp-appletv-net40.a baselib-appletv.a", Libraries(run, "libiPhone-lib.a"));
        Assert.Contains("TVOS 1", run.Read("Classes/Preprocessor.h"));
        Assert.Contains("IOS 0", run.Read("Classes/Preprocessor.h"));
        const string images = "Unity-iPhone/Images.xcassets/LaunchImage.launchimage/";
        Assert.Equal("staged", run.Read(images + "LaunchScreen-tvOS.png"));
        Assert.True(run.Exists(images + "LaunchScreen-tvOS@2x.png")); // the SplashScreens/ default
        // Every tvOS splash type must have its Xcode file name listed in the launch image's
        // Contents.json.
        foreach (var splash in SplashScreen.tvOSTypes)
            Assert.Contains($"\"{splash.xcodeFile}\"", run.Read(images + "Contents.json"));
        Assert.True(run.Exists("UnityImages.xcassets/Contents.json"));
        var plist = run.Read("Info.plist");
        Assert.Contains("<string>MicroGamepad</string>", plist);
        // tvOS plists carry neither interface orientations nor a launch storyboard.
        Assert.DoesNotContain("UISupportedInterfaceOrientations", plist);
        Assert.DoesNotContain("UILaunchStoryboard", plist);

        var project = run.Project();
        var main = project.GetUnityMainTargetGuid();
        var fw = project.GetUnityFrameworkTargetGuid();
        string Get(string target, string name) => project.GetBuildPropertyForAnyConfig(target, name);
        string Linked(string target, string file) => project.BuildFilesGetForSourceFile(target, project.FindFileGuidByProjectPath(file))?.guid;
        Assert.NotNull(Linked(main, "UnityImages.xcassets"));
        // Five properties are joined into one string, so the expected text must follow this order:
        // SDK root, platforms, deployment target, device family, signing identity.
        Assert.Equal("appletvos appletvos 13.0 3 iPhone Developer", $"{Get(project.ProjectGuid(), "SDKROOT")} {Get(main, "SUPPORTED_PLATFORMS")} " +
            $"{Get(fw, "TVOS_DEPLOYMENT_TARGET")} {Get(main, "TARGETED_DEVICE_FAMILY")} {Get(main, "CODE_SIGN_IDENTITY[sdk=appletvos*]")}");
        // iOS-only settings and weak framework linking must be gone from the whole project.
        foreach (var gone in new[] { "IPHONEOS_DEPLOYMENT_TARGET", "sdk=iphoneos", "-weak_framework", "Weak" })
            Assert.DoesNotContain(gone, run.ProjectText);
        // CoreMotion must be linked into neither the framework target nor the test target, while
        // GameController must be linked into the framework.
        foreach (var target in new[] { fw, project.TargetGuidByName("Unity-iPhone Tests") })
            Assert.Null(Linked(target, "Frameworks/CoreMotion.framework"));
        Assert.NotNull(Linked(fw, "Frameworks/GameController.framework"));
        Assert.Contains("Platforms/TvOS/Include", Get(fw, "HEADER_SEARCH_PATHS"));
    }
}
