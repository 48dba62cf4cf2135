using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class BuildOptionsTests
{
    const string Scheme = "Unity-iPhone.xcodeproj/xcshareddata/xcschemes/Unity-iPhone.xcscheme";

    [Fact]
    public void DebugSchemeAndNoTemplateScheme()
    {
        using var run = new ExportRun();
        run.iOS(c => c["DebugConfig"] = true);
        run.Run();
        var launch = XDocument.Parse(run.Read(Scheme)).Root.Element("LaunchAction");
        Assert.Equal("Debug", (string)launch.Attribute("buildConfiguration"));
        Assert.Null(launch.Attribute("enableGPUValidationMode")); // absent: API validation on
        Assert.Equal("1", (string)launch.Attribute("enableGPUFrameCaptureMode")); // Metal

        Directory.Delete(run.Output, true);
        Directory.Delete(run.CopyTrampoline() + "/Unity-iPhone.xcodeproj/xcshareddata", true);
        run.Run();
        Assert.False(run.Exists(Scheme));
    }

    [Fact]
    public void DevelopmentAndIl2CppOptions()
    {
        using var run = new ExportRun();
        run.NameLibraries();
        run.Settings("PlayerBuildConfig", c => c["Development"] = true);
        run.Settings("Il2CppConfig", c => { c["AllowDebugging"] = true; c["GcIncremental"] = true; });
        run.iOS(c => { c["ScriptCallOptimizationFastButNoExceptions"] = true; c["EnableInternalProfiler"] = true; c["RenderExtraFrameOnPause"] = true; });
        run.Run();
        Assert.Equal("libiPhone-lib-il2cpp-dev.a", run.Read("Libraries/libiPhone-lib.a"));
        Assert.Equal("baselib-dev.a", run.Read("Libraries/baselib.a"));
        Assert.Equal("libil2cpp-dev-net40-debug-wbarriers.a", run.Read("Libraries/libil2cpp.a"));
        Assert.Equal("-DIL2CPP_MONO_DEBUGGER=1 -DIL2CPP_ENABLE_WRITE_BARRIERS=1 -DIL2CPP_INCREMENTAL_TIME_SLICE=3", Il2CppFlags(run));
        Assert.Contains("il2cpp_no_exceptions = true;", run.Read("Libraries/Il2CppOptions.cpp"));
        Assert.Contains("ENABLE_INTERNAL_PROFILER 1", run.Read("Classes/Unity/InternalProfiler.h"));
        Assert.Contains("UNITY_SNAPSHOT_VIEW_ON_APPLICATION_PAUSE 1", run.Read("Classes/Preprocessor.h"));
        Assert.Contains("UNITY_DEVELOPER_BUILD 1", run.Read("Classes/Preprocessor.h"));

        // Appending switches the barrier flags instead of piling them up.
        run.iOS(c => c["AppendMode"] = true);
        run.Settings("Il2CppConfig", c => { c["GcIncremental"] = false; c["GcWBarrierValidation"] = true; });
        run.Run();
        Assert.Equal("-DIL2CPP_MONO_DEBUGGER=1 -DIL2CPP_ENABLE_WRITE_BARRIERS=1 -DIL2CPP_ENABLE_STRICT_WRITE_BARRIERS=1", Il2CppFlags(run));

        run.Settings("Il2CppConfig", c => c["GcWBarrierValidation"] = false);
        run.Run();
        Assert.Equal("-DIL2CPP_MONO_DEBUGGER=1", Il2CppFlags(run));
        Assert.Equal("libil2cpp-dev-net40-debug.a", run.Read("Libraries/libil2cpp.a"));
    }

    static string Il2CppFlags(ExportRun run) =>
        string.Join(" ", Regex.Matches(run.ProjectText, "-DIL2CPP_[^\"]*").Select(m => m.Value).Distinct());

    [Fact]
    public void OnDemandResources()
    {
        using var run = new ExportRun();
        var assets = run.Root + "/Temp/StagingArea/UnityData.xcassets";
        run.WriteFile(assets + "/Contents.json", "{}");
        run.WriteFile(assets + "/Pack.dataset/Contents.json", "{}");
        run.iOS(c => { c["UseOnDemandResources"] = true; c["InitialInstallTags"] = new JsonArray("a", "b"); });
        run.Run();
        Assert.True(run.Exists("UnityData.xcassets/Pack.dataset/Contents.json"));
        var project = run.Project();
        var main = project.GetUnityMainTargetGuid();
        Assert.NotNull(project.BuildFilesGetForSourceFile(main, project.FindFileGuidByProjectPath("UnityData.xcassets")));
        string Setting(string name) => run.Project().GetBuildPropertyForAnyConfig(main, name);
        Assert.Equal("YES", Setting("ENABLE_ON_DEMAND_RESOURCES"));
        Assert.Equal("a b", Setting("ON_DEMAND_RESOURCES_INITIAL_INSTALL_TAGS"));
        Assert.Contains("-DENABLE_IOS_ON_DEMAND_RESOURCES", run.ProjectText);

        run.iOS(c => { c["AppendMode"] = true; c["UseOnDemandResources"] = false; c["InitialInstallTags"] = new JsonArray("c"); });
        run.Run();
        Assert.Equal("NO", Setting("ENABLE_ON_DEMAND_RESOURCES"));
        Assert.Equal("c", Setting("ON_DEMAND_RESOURCES_INITIAL_INSTALL_TAGS"));
        Assert.DoesNotContain("-DENABLE_IOS_ON_DEMAND_RESOURCES", run.ProjectText);

        Directory.Delete(assets, true);
        Directory.CreateDirectory(assets);
        Directory.Delete(run.Output, true);
        run.iOS(c => c["AppendMode"] = false);
        run.Run();
        Assert.False(run.Exists("UnityData.xcassets"));
        Assert.DoesNotContain("UnityData", run.ProjectText);
    }

    [Fact]
    public void InstallIntoBuildsFolder()
    {
        using var run = new ExportRun();
        run.Settings("PlayerBuildConfig", c => c["InstallIntoBuildsFolder"] = true);
        run.Run();
        var project = run.Project();
        var text = run.ProjectText;
        Assert.Contains("path = ../../../../Projects/Xcode/iOS.xcodeproj;", text);
        Assert.Contains("ProjectRef = " + project.FindFileGuidByProjectPath("iOS.xcodeproj") + ";", text);
        var phase = project.ShellScriptByName(project.GetUnityFrameworkTargetGuid(), "SourceBuild");
        Assert.Contains("buildPhases = (\n\t\t\t\t" + phase.guid + ",", text);
        Assert.Contains("perl ../../../../jam.pl ${BUILDARGS}", text);
        // 3 targets x 4 configurations; a non-development Debug is release too.
        Assert.Equal(12, Regex.Matches(text, "BUILDARGS = ").Count);
        Assert.Equal(9, Regex.Matches(text, "BUILDARGS = \"iOSPlayerNoDevelopment -sCONFIG=release\"").Count);

        Directory.Delete(run.Output, true);
        run.Settings("PlayerBuildConfig", c => c["Development"] = true);
        run.iOS(c => { c["Simulator"] = true; c["TvOSEnabled"] = true; });
        run.Run();
        Assert.Contains("Projects/Xcode/AppleTV.xcodeproj;", run.ProjectText);
        Assert.Equal(3, Regex.Matches(run.ProjectText, "BUILDARGS = \"tvOSPlayerX64 -sCONFIG=debug\"").Count);
    }
}
