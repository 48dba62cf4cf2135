using System.Text.Json.Nodes;
using Xunit;

public class AppearanceTests
{
    [Fact]
    public void IconsOfEnabledIdiomsWithImagesAreInstalled()
    {
        using var run = new ExportRun();
        const string dir = "Unity-iPhone/Images.xcassets/AppIcon.appiconset/";
        IEnumerable<string> Copied() => Directory.GetFiles(run.Output + "/" + dir, "*.png").Select(Path.GetFileName).Order(StringComparer.Ordinal);
        IEnumerable<string> Listed() => JsonNode.Parse(run.Read(dir + "Contents.json"))["images"].AsArray()
            .Select(i => $"{i["filename"]} {i["size"]} {i["idiom"]} {i["scale"]}");
        run.Run();
        Assert.Empty(Copied());
        Assert.Empty(Listed());

        foreach (var icon in new[] { "Icon-iPad-Pro@2x.png", "Icon-iPhone@3x.png", "Icon-Store.png" })
            run.WriteFile("Temp/StagingArea/" + icon, icon);
        run.iOS(c => { c["IPhoneEnabled"] = false; c["IsIconPrerendered"] = true; });
        Directory.Delete(run.Output, true);
        run.Run();
        Assert.Equal(new[] { "Icon-Store.png", "Icon-iPad-Pro@2x.png" }, Copied());
        Assert.Equal(new[] { "Icon-iPad-Pro@2x.png 83.5x83.5 ipad 2x", "Icon-Store.png 1024x1024 ios-marketing 1x" }, Listed());
        Assert.Contains("\"pre-rendered\": true", run.Read(dir + "Contents.json"));
        Assert.Equal("true", run.Plist("UIPrerenderedIcon"));
    }

    [Fact]
    public void LaunchScreensFollowTheirType()
    {
        ExportRun Export(int iPhone, int iPad, bool shared = false)
        {
            var run = new ExportRun();
            if (shared) run.WriteFile("Temp/StagingArea/Shared.png", "shared");
            else File.Delete(run.Root + "/Temp/StagingArea/Shared.png");
            run.iOS(c => { c["IPhoneLaunchScreenType"] = iPhone; c["IPadLaunchScreenType"] = iPad; });
            return run;
        }

        // 3 is Default. A custom storyboard in the project folder, an absolute DestinationPath.
        using (var run = Export(3, 5, shared: true))
        {
            run.WriteFile("My.storyboard", "<document><resources><image name=\"Logo.png\"/><image name=\"Gone.png\"/></resources></document>");
            run.WriteFile("Logo.png", "logo");
            run.iOS(c => c["IPadLaunchScreenCustomStoryboardPath"] = "My.storyboard");
            run.Settings("PlayerBuildConfig", c => c["DestinationPath"] = run.Output);
            Assert.Contains("Warning: Could not find 'Gone.png'", run.Run());
            Assert.Contains("default iPhone launch screen", run.Read("LaunchScreen-iPhone.storyboard"));
            Assert.Equal("shared", run.Read("LaunchScreen-iPhoneLandscape.png"));
            Assert.Equal("logo", run.Read("Logo.png"));
            foreach (var k in new[] { "", "~iphone", "~ipod", "~ipad" })
                Assert.Equal(k == "~ipad" ? "LaunchScreen-iPad" : "LaunchScreen-iPhone", run.Plist("UILaunchStoryboardName" + k));
            var project = run.Project();
            Assert.NotNull(project.BuildFilesGetForSourceFile(project.GetUnityMainTargetGuid(), project.FindFileGuidByProjectPath("Logo.png")));
        }

        using (var run = Export(1, 4))
        {
            run.WriteFile("Temp/StagingArea/LaunchScreen-iPad.png", "ipad");
            run.iOS(c =>
            {
                c["AvailableOrientationSet"] = new JsonArray("UIInterfaceOrientationPortrait");
                c["LaunchScreenFillPct"] = 80; c["LaunchScreenFillSize"] = 250;
                c["IPadLaunchScreenBackgroundColor"] = new JsonArray(0.25, 0.5, 0.75, 1);
            });
            Assert.Equal("Warning: Portrait iPhone launch screen image not provided", run.Run().Trim());
            Assert.Contains("multiplier=\"0.8\"", run.Read("LaunchScreen-iPhone.storyboard"));
            var iPad = run.Read("LaunchScreen-iPad.storyboard");
            foreach (var text in new[] { "red=\"0.25\" green=\"0.5\" blue=\"0.75\"", "constant=\"250\"", "width=\"768\" height=\"1024\"" })
                Assert.Contains(text, iPad);
            Assert.Equal("ipad", run.Read("LaunchScreen-iPad.png"));
        }

        // A custom xib has no storyboard keys; example/'s empty path names none. Without Shared.png, Default takes the PlayerPackage's image.
        using (var run = Export(2, 0))
        {
            Assert.Contains("Warning: Custom xib file for iPhone does not exist", run.Run());
            Assert.False(run.Exists("LaunchScreen-iPhone.xib"));
            Assert.Contains("PNG", run.Read("LaunchScreen-iPad.png"));
            Assert.Equal("LaunchScreen-iPad", run.Plist("UILaunchStoryboardName"));
            Assert.Null(run.Plist("UILaunchStoryboardName~iphone"));
        }
    }
}
