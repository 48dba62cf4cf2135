/*
 * Exports with both the plugin sources and the trampoline symlinked, then checks which files are
 * links, copies or direct project references. The trampoline path is worked out the way the host
 * passes it, as an absolute path. A second run in append mode must copy the whole trampoline
 * without adding another header path.
 */
using Xunit;

public class SymlinkTests
{
    [Fact]
    public void SymlinkedSourcesAndTrampoline()
    {
        using var run = new ExportRun();
        // example/'s UnitySourceCodePath is relative; the host hands it on absolute.
        var trampoline = Path.GetFullPath(run.Root + "/../stubs/Editor/PlatformDependent/iPhonePlayer/Trampoline");
        run.iOS(c => { c["SymlinkSources"] = true; c["SymlinkTrampoline"] = true; c["IPhoneLaunchScreenType"] = 1; });
        run.Run();

        string Link(string f) => new FileInfo(Path.Combine(run.Output, f)).LinkTarget;
        // Links to libil2cpp.a are absolute, and reading through the link must give the staged
        // content, which is empty.
        Assert.True(Path.IsPathRooted(Link("Libraries/libil2cpp.a")));
        Assert.Equal("", run.Read("Libraries/libil2cpp.a"));
        Assert.Equal("../Temp/StagingArea/Shared.png", Link("LaunchScreen-iPad.png"));
        // A link to a generated file: the filled storyboard is built first.
        Assert.NotNull(Link("LaunchScreen-iPhone.storyboard"));
        Assert.Contains("red=\"0.1\"", run.Read("LaunchScreen-iPhone.storyboard"));

        Assert.True(run.Exists("MainApp/main.mm") && run.Exists("Classes/Unity/IUnityInterface.h"));
        // Trampoline sources are not copied; the project references them by the absolute
        // trampoline path, and that path must exist.
        Assert.False(run.Exists("Classes/UnityAppController.mm"));
        var project = run.Project();
        string PathOf(string f) => project.FileRefsGet(project.FindFileGuidByProjectPath(f)).path;
        Assert.Equal(trampoline + "/Classes/UnityAppController.mm", PathOf("Classes/UnityAppController.mm"));
        Assert.True(File.Exists(Path.Combine(run.Output, PathOf("Classes/UnityAppController.mm"))));
        // IUnityInterface.h is a copied file, referenced by its bare name.
        Assert.Equal("IUnityInterface.h", PathOf("Classes/Unity/IUnityInterface.h"));
        var framework = project.GetUnityFrameworkTargetGuid();
        Assert.EndsWith($" {trampoline} {trampoline}/Classes", project.GetBuildPropertyForAnyConfig(framework, "HEADER_SEARCH_PATHS"));

        // Append mode copies the whole trampoline and links nothing more.
        run.iOS(c => c["AppendMode"] = true);
        run.Run();
        Assert.True(run.Exists("Classes/UnityAppController.mm"));
        // After appending, the trampoline root must still appear exactly once in the header search
        // paths.
        Assert.Single(run.Project().GetBuildPropertyForAnyConfig(framework, "HEADER_SEARCH_PATHS").Split(' '), p => p == trampoline);
    }
}
