using Xunit;

public class AppendModeTests
{
    [Fact]
    public void AppendRunKeepsHandEditsAndDropsStaleFiles()
    {
        using var run = new ExportRun();
        run.Run();
        run.WriteFile("Output/Unity-iPhone.xcodeproj/project.pbxproj", run.ProjectText.Replace(
            "FRAMEWORK_SEARCH_PATHS = \"$(inherited)\"", "FRAMEWORK_SEARCH_PATHS = (\"$(inherited)\", Hand, )"));
        run.WriteFile("Output/Info.plist", run.Read("Info.plist").Replace("<dict>", "<dict><key>Hand</key><true/>"));
        File.Delete(Path.Combine(run.Root, "Temp/StagingArea/il2cppOutput/Il2CppGenericMethodTable.cpp"));
        run.iOS(c => { c["AppendMode"] = true; c["IPadEnabled"] = false; });
        run.Run();

        var project = run.Project();
        Assert.Contains("Hand", project.GetBuildPropertyForAnyConfig(project.GetUnityFrameworkTargetGuid(), "FRAMEWORK_SEARCH_PATHS"));
        Assert.True(run.InfoPlist().values.ContainsKey("Hand"));
        Assert.Null(project.FindFileGuidByProjectPath("Classes/Native/Il2CppGenericMethodTable.cpp"));
        Assert.Null(project.FindFileGuidByProjectPath("LaunchScreen-iPad.png"));
        Assert.Equal(2, run.ProjectText.Split("Classes/Native/Assembly-CSharp.cpp").Length); // kept, once

        var second = run.ProjectText;
        run.Run();
        Assert.Equal(second, run.ProjectText);
    }
}
