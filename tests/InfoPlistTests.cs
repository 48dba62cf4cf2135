using System.Text.Json.Nodes;
using Xunit;

public class InfoPlistTests
{
    [Fact]
    public void InfoPlistTakesTheSettings()
    {
        using var run = new ExportRun();
        run.iOS(c =>
        {
            c["BundleVersion"] = "2.5"; c["BuildNumber"] = "42"; c["DisplayName"] = "Game";
            c["AvailableOrientationSet"] = new JsonArray("UIInterfaceOrientationLandscapeLeft");
            c["IsPersistentWifiRequired"] = true; c["RequiresFullScreen"] = false; c["IsStatusBarHidden"] = false;
            c["StatusBarStyle"] = "UIStatusBarStyleLightContent"; c["EnableProMotion"] = true;
            c["BackgroundMode"] = new JsonArray("audio", "fetch");
            c["CameraUsageDescription"] = "cam"; c["MicrophoneUsageDescription"] = "mic";
            c["LoadingActivityIndicatorStyle"] = 2; c["RequiresARKitSupport"] = true; c["AllowHttpDownloads"] = true;
            c["SupportedURLSchemes"] = new JsonArray("game", "gm");
        });
        run.Run();
        foreach (var (key, value) in new[]
        {
            ("UISupportedInterfaceOrientations", "[UIInterfaceOrientationLandscapeLeft]"),
            ("CFBundleShortVersionString", "2.5"), ("CFBundleVersion", "42"), ("CFBundleDisplayName", "Game"),
            ("UIRequiresPersistentWiFi", "true"), ("UIRequiresFullScreen", "false"), ("UIStatusBarHidden", "false"),
            ("UIStatusBarStyle", "UIStatusBarStyleLightContent"),
            ("CADisableMinimumFrameDuration", "true"), ("CADisableMinimumFrameDurationOnPhone", "true"),
            ("UIBackgroundModes", "[audio,fetch]"), ("NSCameraUsageDescription", "cam"),
            ("NSLocationWhenInUseUsageDescription", null), ("NSMicrophoneUsageDescription", "mic"),
            ("Unity_LoadingActivityIndicatorStyle", "2"), ("UIRequiredDeviceCapabilities", "[metal,arkit]"),
            ("NSAppTransportSecurity", "{NSAllowsArbitraryLoads=true}"),
            ("CFBundleURLTypes", "[{CFBundleURLName=,CFBundleURLSchemes=[game,gm]}]"),
            ("CFBundleAllowMixedLocalizations", "true"), ("UIViewControllerBasedStatusBarAppearance", "false"),
            ("LSRequiresIPhoneOS", "true"),
        })
            Assert.Equal(value, run.Plist(key));

        // Written again over that Info.plist: the lists and the emptied dictionary go.
        run.iOS(c =>
        {
            c["AppendMode"] = true; c["BackgroundMode"] = new JsonArray();
            c["AllowHttpDownloads"] = false; c["SupportedURLSchemes"] = new JsonArray();
        });
        run.Run();
        foreach (var key in new[] { "UIBackgroundModes", "NSAppTransportSecurity", "CFBundleURLTypes" })
            Assert.Null(run.Plist(key));
    }
}
