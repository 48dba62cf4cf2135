using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

public class FeatureTests
{
    const string Scripts = "Temp/StagingArea/Data/Managed/Features.dll";

    [Fact]
    public void UsedFeaturesSetDefinesAndLinkFrameworks()
    {
        using var run = new ExportRun();
        run.WriteFile(Scripts, "NotificationServices WebCamTexture ReplayKit Gyroscope GetJoystickNames GameCenterPlatform");
        run.iOS(c => { c["AppendMode"] = true; c["Frameworks"] = new JsonArray("CoreLocation.framework"); });
        run.Run();

        var defines = run.Read("Classes/Preprocessor.h");
        foreach (var d in new[] { "REMOTE_NOTIFICATIONS 1", "WEBCAM 1", "REPLAY_KIT 1", "MICROPHONE 0", "LOCATION 0", "IAD 0" })
            Assert.Contains("#define UNITY_USES_" + d, defines);
        var register = run.Read("Libraries/RegisterFeatures.cpp");
        Assert.Contains("UnityEnableGyroscope(true)", register);
        Assert.Contains("UnityEnableStylusTouch(false)", register);
        Assert.Equal("yes weak weak yes no", Linked(run));

        // Unused ones are unlinked on an append run, unless the settings list them.
        File.Delete(Path.Combine(run.Root, Scripts));
        run.iOS(c => c["Frameworks"] = new JsonArray("GameKit.framework"));
        run.Run();
        Assert.Equal("yes no no no no", Linked(run));
    }

    // Each framework on UnityFramework: "no", "yes" or "weak".
    static string Linked(ExportRun run)
    {
        var p = run.Project();
        return string.Join(" ", new[] { "GameKit", "ReplayKit", "GameController", "CoreLocation", "StoreKit" }.Select(name =>
        {
            var build = p.BuildFilesGetForSourceFile(p.GetUnityFrameworkTargetGuid(), p.FindFileGuidByProjectPath($"Frameworks/{name}.framework"));
            return build == null ? "no" : Regex.IsMatch(run.ProjectText, build.guid + @" = \{[^}]*Weak") ? "weak" : "yes";
        }));
    }

    [Fact]
    public void PushAndGameCenterAddEntitlements()
    {
        using var run = new ExportRun();
        run.WriteFile(Scripts, "NotificationServices GameCenterPlatform");
        run.Run();

        var project = run.Project();
        var main = project.GetUnityMainTargetGuid();
        Assert.Equal("Example.entitlements", project.GetBuildPropertyForAnyConfig(main, "CODE_SIGN_ENTITLEMENTS"));
        Assert.NotNull(project.FindFileGuidByProjectPath("Example.entitlements"));
        Assert.Matches("aps-environment(.|\n)*game-center", run.Read("Example.entitlements"));
        Assert.Contains("<string>gamekit</string>", run.Read("Info.plist"));

        // Append mode keeps to the file the project already names.
        project.SetBuildProperty(main, "CODE_SIGN_ENTITLEMENTS", "Sub/My.entitlements");
        File.WriteAllText(Path.Combine(run.Output, "Unity-iPhone.xcodeproj/project.pbxproj"), project.WriteToString());
        run.iOS(c => c["AppendMode"] = true);
        run.Run();
        Assert.Contains("aps-environment", run.Read("Sub/My.entitlements"));
        Assert.Equal("Sub/My.entitlements", run.Project().GetBuildPropertyForAnyConfig(main, "CODE_SIGN_ENTITLEMENTS"));

        Directory.Delete(run.Output, true);
        run.iOS(c => { c["AppendMode"] = false; c["AutomaticallyDetectAndAddCapabilities"] = false; });
        run.Run();
        Assert.False(run.Exists("Example.entitlements"));
        Assert.DoesNotContain("CODE_SIGN_ENTITLEMENTS", run.ProjectText);
        Assert.DoesNotContain("gamekit", run.Read("Info.plist"));
    }
}
