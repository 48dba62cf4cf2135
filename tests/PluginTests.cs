/*
 * Checks how files under Assets/Plugins/iOS reach the exported Xcode project: copied and added to
 * targets, with their compile flags replaced in append mode, referenced or linked in place when
 * sources are symlinked, and copied again when copying is forced. Plugins rewrites the
 * PlayerBuildConfig plugin list before each run, so later runs see new flags.
 */
using System.Text.Json.Nodes;
using Xunit;

public class PluginTests
{
    [Fact]
    public void NativePluginsLandInTheProject()
    {
        // P is where plugins live in the assets and L is where they end up in the export.
        const string P = "Assets/Plugins/iOS/", L = "Libraries/Plugins/iOS/";
        using var run = new ExportRun();
        var assets = new[] { "A.mm", "A.h", "B.swift", "Sub/libB.a", "F.framework", "Settings.bundle", "Skip.dll", "Skip.dll.meta" };
        // I.png is written but is not declared as a plugin; the test still expects it at
        // Libraries/I.png.
        foreach (var f in "A.mm A.h B.swift Sub/libB.a F.framework/F Settings.bundle/Root.plist Skip.dll Skip.dll.meta I.png".Split(' '))
            run.WriteFile(P + f, "x");
        // Only A.mm gets compile flags, and only F.framework is marked for embedding.
        void Plugins(string flags) => run.Settings("PlayerBuildConfig", c => c["Plugins"] = new JsonArray(assets.Select(a => new JsonObject
            { ["AssetPath"] = P + a, ["CompileFlags"] = a == "A.mm" ? flags : null, ["AddToEmbeddedBinaries"] = a == "F.framework" }).ToArray()));
        Plugins("-DONE");
        run.Run();

        var project = run.Project();
        var main = project.GetUnityMainTargetGuid();
        var framework = project.GetUnityFrameworkTargetGuid();
        bool In(string target, string path) => project.BuildFilesGetForSourceFile(target, project.FindFileGuidByProjectPath(path)) != null;
        foreach (var f in new[] { L + "A.mm", L + "A.h", L + "B.swift", L + "Sub/libB.a", "Frameworks/Plugins/iOS/F.framework", "Libraries/I.png" })
            Assert.True(run.Exists(f) && In(framework, f), f);
        // The bundle and the embedded framework must also be members of the main app target.
        Assert.True(In(main, "Frameworks/Plugins/iOS/Settings.bundle") && In(main, "Frameworks/Plugins/iOS/F.framework"));
        // Skip.dll and its meta file must appear nowhere in the output.
        Assert.Empty(Directory.GetFiles(run.Output, "Skip*", SearchOption.AllDirectories));
        // The folder of a library in a subfolder is added to the library search paths.
        Assert.Contains("$(SRCROOT)/" + L + "Sub", project.GetBuildPropertyForAnyConfig(framework, "LIBRARY_SEARCH_PATHS"));
        Assert.Contains("$(PROJECT_DIR)/Frameworks/Plugins/iOS", project.GetBuildPropertyForAnyConfig(framework, "FRAMEWORK_SEARCH_PATHS"));
        Assert.Equal("5.0", project.GetBuildPropertyForAnyConfig(framework, "SWIFT_VERSION"));
        Assert.Equal("YES", project.GetBuildPropertyForAnyConfig(framework, "CLANG_ENABLE_MODULES"));
        Assert.Equal("YES", project.GetBuildPropertyForAnyConfig(framework, "ALWAYS_EMBED_SWIFT_STANDARD_LIBRARIES"));
        Assert.Contains("\"-DONE\"", run.ProjectText);

        // Append mode replaces the flags of the build file the project already has.
        Plugins("-DTWO");
        run.iOS(c => c["AppendMode"] = true);
        run.Run();
        Assert.Contains("\"-DTWO\"", run.ProjectText);
        Assert.DoesNotContain("-DONE", run.ProjectText);

        // Linked sources: the code is referenced in place, the other files are relative links.
        Directory.Delete(run.Output, true);
        run.iOS(c => { c["AppendMode"] = false; c["SymlinkSources"] = true; });
        run.Run();
        project = run.Project();
        Assert.Equal("../" + P + "A.mm", project.FileRefsGet(project.FindFileGuidByProjectPath(L + "A.mm")).path);
        Assert.False(run.Exists(L + "A.mm"));
        // The relative target climbs out of the link's own folder: from Libraries/Plugins/iOS/Sub,
        // four "../" reach the output root and a fifth reaches its parent, where Assets/ sits;
        // F.framework is one level shallower and needs four.
        Assert.Equal("../../../../../" + P + "Sub/libB.a", new FileInfo(Path.Combine(run.Output, L + "Sub/libB.a")).LinkTarget);
        Assert.Equal("../../../../" + P + "F.framework", new DirectoryInfo(Path.Combine(run.Output, "Frameworks/Plugins/iOS/F.framework")).LinkTarget);

        // This reruns over the symlinked output, and the forced copy must replace the links with
        // real files.
        run.iOS(c => c["CopyPluginsCodeInsteadOfSymlink"] = true);
        run.Run();
        Assert.Null(new FileInfo(Path.Combine(run.Output, L + "Sub/libB.a")).LinkTarget);
        Assert.Equal("x", run.Read(L + "A.mm"));
    }
}
