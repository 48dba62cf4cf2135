using Xunit;

public class SymlinkTests
{
    [Fact]
    public void SymlinkedSourcesAndTrampoline()
    {
        using var run = new ExportRun();
        // The host gives an absolute path; the example's relative one, written into the project, would resolve from Output/.
        var editor = Path.GetFullPath(Path.Combine(run.Root, "../stubs/Editor"));
        var trampoline = editor + "/PlatformDependent/iPhonePlayer/Trampoline";
        run.Settings("ConfigurationData", c => c["UnitySourceCodePath"] = editor);
        run.iOS(c => { c["SymlinkSources"] = true; c["SymlinkTrampoline"] = true; });
        run.Run();

        string Link(string f) => new FileInfo(Path.Combine(run.Output, f)).LinkTarget;
        Assert.True(Path.IsPathRooted(Link("Libraries/libil2cpp.a")));
        Assert.Equal("", run.Read("Libraries/libil2cpp.a"));
        Assert.Equal("../Temp/StagingArea/Shared.png", Link("LaunchScreen-iPad.png"));

        Assert.True(run.Exists("MainApp/main.mm") && run.Exists("Classes/Unity/IUnityInterface.h"));
        Assert.False(run.Exists("Classes/UnityAppController.mm"));
        var project = run.Project();
        string PathOf(string f) => project.FileRefsGet(project.FindFileGuidByProjectPath(f)).path;
        Assert.Equal(trampoline + "/Classes/UnityAppController.mm", PathOf("Classes/UnityAppController.mm"));
        Assert.Equal("IUnityInterface.h", PathOf("Classes/Unity/IUnityInterface.h"));
        var framework = project.GetUnityFrameworkTargetGuid();
        Assert.EndsWith($" {trampoline} {trampoline}/Classes", project.GetBuildPropertyForAnyConfig(framework, "HEADER_SEARCH_PATHS"));

        // Append mode copies the whole trampoline and links nothing more.
        run.iOS(c => c["AppendMode"] = true);
        run.Run();
        Assert.True(run.Exists("Classes/UnityAppController.mm"));
        Assert.Single(run.Project().GetBuildPropertyForAnyConfig(framework, "HEADER_SEARCH_PATHS").Split(' '), p => p == trampoline);
    }
}
