using UnityEditor.iOS.Xcode;
using Xunit;

public class DeviceExportTests
{
    [Fact]
    public void FreshDeviceExportWritesACompleteProject()
    {
        using var run = new ExportRun();
        run.Run();

        Assert.True(run.Exists("Classes/UnityAppController.mm"));
        Assert.False(run.Exists("Classes/DynamicLibEngineAPI.mm"));
        Assert.DoesNotContain("DynamicLibEngineAPI.mm", run.ProjectText);
        foreach (var file in new[] { "Libraries/libiPhone-lib.a", "Libraries/libil2cpp.a", "Libraries/baselib.a",
            "Libraries/libil2cpp/il2cpp-api.h", "Libraries/external/baselib/Include/Baselib.h",
            "Classes/Native/Assembly-CSharp.cpp", "Classes/Native/GeneratedMethods.h", "Data/data.unity3d",
            "Data/Managed/Metadata/global-metadata.dat", "Data/Managed/mono/4.0/machine.config",
            "Libraries/Il2CppOptions.cpp", "Libraries/RegisterFeatures.cpp", "Libraries/RegisterFeatures.h" })
            Assert.True(run.Exists(file), file);
        Assert.True(File.Exists(Path.Combine(run.Root, "Temp/EditorBuildOutput/LinkerToEditorData.json")));

        Assert.Contains("#define PLATFORM_IOS 1", run.Read("Classes/Preprocessor.h"));
        Assert.Contains("#define PLATFORM_TVOS 0", run.Read("Classes/Preprocessor.h"));
        Assert.Contains("#define ENABLE_IOS_CRASH_REPORTING 1", run.Read("Classes/CrashReporter.h"));
        Assert.Contains("#define ENABLE_INTERNAL_PROFILER 0", run.Read("Classes/Unity/InternalProfiler.h"));
        Assert.Equal("1.0", ((PlistElementString)run.InfoPlist()["CFBundleShortVersionString"]).value);
        Assert.Equal("Example", ((PlistElementString)run.InfoPlist()["CFBundleDisplayName"]).value);

        var project = run.Project();
        var main = project.GetUnityMainTargetGuid();
        var framework = project.GetUnityFrameworkTargetGuid();
        Assert.Equal("com.example.game", project.GetBuildPropertyForAnyConfig(main, "PRODUCT_BUNDLE_IDENTIFIER"));
        Assert.Equal("arm64", project.GetBuildPropertyForAnyConfig(main, "ARCHS"));
        Assert.Equal("iphoneos", project.GetBuildPropertyForAnyConfig(project.ProjectGuid(), "SDKROOT"));
        Assert.Equal("13.0", project.GetBuildPropertyForAnyConfig(framework, "IPHONEOS_DEPLOYMENT_TARGET"));
        Assert.Equal("1,2", project.GetBuildPropertyForAnyConfig(main, "TARGETED_DEVICE_FAMILY"));
        Assert.Equal("2022.3.10f1", project.GetBuildPropertyForAnyConfig(main, "UNITY_RUNTIME_VERSION"));
        var cflags = project.GetBuildPropertyForAnyConfig(framework, "OTHER_CFLAGS");
        Assert.Contains("-DUNITY_VERSION_VER=2022", cflags);
        Assert.Contains("-DUNITY_VERSION_MIN=10", cflags);
        Assert.Contains("$(SRCROOT)/Libraries/libil2cpp/include", project.GetBuildPropertyForAnyConfig(framework, "HEADER_SEARCH_PATHS"));
        var cpp = project.FindFileGuidByProjectPath("Classes/Native/Assembly-CSharp.cpp");
        Assert.NotNull(project.BuildFilesGetForSourceFile(framework, cpp));
        Assert.Null(project.BuildFilesGetForSourceFile(framework, project.FindFileGuidByProjectPath("Classes/Native/GeneratedMethods.h")));
        Assert.Contains("buildConfiguration=\"ReleaseForRunning\"", run.Read("Unity-iPhone.xcodeproj/xcshareddata/xcschemes/Unity-iPhone.xcscheme"));

        // The GUIDs come from the MD5 generator, so a second export into a fresh folder is identical.
        var first = run.ProjectText;
        Directory.Delete(run.Output, true);
        run.Run();
        Assert.Equal(first, run.ProjectText);
    }

    [Fact]
    public void ExportWithNoDeviceFamilyStops()
    {
        using var run = new ExportRun();
        run.iOS(c => { c["IPhoneEnabled"] = false; c["IPadEnabled"] = false; });
        var error = Assert.Throws<Exception>(() => run.Run());
        Assert.Equal("Wrong target device family", error.Message);
    }
}
