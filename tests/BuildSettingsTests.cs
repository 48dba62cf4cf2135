using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

public class BuildSettingsTests
{
    [Fact]
    public void SigningSettingsFollowTheProfile()
    {
        using var run = new ExportRun();
        // A local Distribution profile "p1" in the folder the lookup reads under HOME.
        run.WriteFile("home/Library/MobileDevice/Provisioning Profiles/p1.mobileprovision",
            "<?xml version=\"1.0\"?><plist><dict><key>Entitlements</key><dict><key>get-task-allow</key><false/></dict></dict></plist>");
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", Path.Combine(run.Root, "home"));
        try
        {
            string Sign(bool automatic, string team, string uuid, int type)
            {
                run.iOS(c => { c["AppendMode"] = true; c["AutomaticallySignBuild"] = automatic; c["AppleDeveloperTeamID"] = team;
                    c["IOSManualProvisioningProfileUUID"] = uuid; c["IOSManualProvisioningProfileType"] = type; });
                var printed = run.Run();
                var p = run.Project();
                string Get(string key, string target = "Unity-iPhone") => p.GetBuildPropertyForAnyConfig(p.TargetGuidByName(target), key);
                return string.Join(" ", Get("DEVELOPMENT_TEAM", "Unity-iPhone Tests"), Get("DEVELOPMENT_TEAM"), Get("PROVISIONING_PROFILE_APP"),
                    Get("CODE_SIGN_IDENTITY[sdk=iphoneos*]"), Regex.Match(run.ProjectText, @"ProvisioningStyle = (\w+)").Groups[1], printed.Contains("Warning:"));
            }

            // Manual profile type Automatic takes the local profile's type, else Development.
            Assert.Equal("T T p1 iPhone Distribution Manual False", Sign(false, "T", "p1", 0));
            Assert.Equal("T T p2 iPhone Developer Manual False", Sign(false, "T", "p2", 0));
            Assert.Equal("T T p1 iPhone Developer Manual True", Sign(false, "T", "p1", 1));
            // In append mode an empty UUID (manual) or team (automatic) keeps the project's signing.
            Assert.Equal("T T p1 iPhone Developer Manual False", Sign(false, "", "", 2));
            Assert.Equal("T T p1 iPhone Developer Manual False", Sign(true, "", "", 0));
            Assert.Equal("U U  iPhone Developer Automatic False", Sign(true, "U", "", 0));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
        }
    }

    [Fact]
    public void CrashReportingAddsSymbolUpload()
    {
        using var run = new ExportRun();
        run.Settings("PlayerBuildConfig", c => c["Services"]["EnableCrashReporting"] = true);
        run.iOS(c =>
        {
            c["CrashOnUnhandledException"] = false;
            c["LogObjCUncaughtExceptions"] = false;
            c["CrashReporting"] = JsonNode.Parse("{\"SignedUrlSourceUrl\":\"u\",\"UploadToken\":\"tok\",\"ProjectId\":\"pid\"}");
        });
        run.Run();

        var header = run.Read("Classes/CrashReporter.h");
        foreach (var d in new[] { "IOS_CRASH_REPORTING 0", "OBJC_UNCAUGHT_EXCEPTION_HANDLER 0", "CUSTOM_CRASH_REPORTER 1", "CRASH_REPORT_SUBMISSION 1" })
            Assert.Contains("#define ENABLE_" + d, header);
        Assert.True(run.Exists("usymtool") && run.Exists("usymtoolarm64") && run.Exists("lzma"));
        Assert.DoesNotContain("SYNCHRONOUS_SYMBOL_PROCESSING", run.ProjectText);

        run.Settings("ConfigurationData", c => c["Batchmode"] = true);
        run.iOS(c => c["AppendMode"] = true);
        run.Run();
        var p = run.Project();
        foreach (var target in new[] { "Unity-iPhone", "UnityFramework" })
        {
            Assert.NotNull(p.ShellScriptByName(p.TargetGuidByName(target), "Unity Process symbols for " + target));
            Assert.Single(Regex.Matches(run.ProjectText, "symbols for " + target));
        }
        foreach (var setting in "USYM_UPLOAD_AUTH_TOKEN=tok UNITY_CLOUD_PROJECT_ID=pid USYM_UPLOAD_URL_SOURCE=u DEBUG_INFORMATION_FORMAT=dwarf-with-dsym SYNCHRONOUS_SYMBOL_PROCESSING=TRUE".Split())
            Assert.Equal(setting.Split('=')[1], p.GetBuildPropertyForAnyConfig(p.GetUnityMainTargetGuid(), setting.Split('=')[0]));

        Directory.Delete(run.Output, true);
        run.iOS(c => { c["AppendMode"] = false; c["CrashReporting"]["SignedUrlSourceUrl"] = ""; });
        run.Run();
        Assert.DoesNotContain("Unity Process symbols", run.ProjectText);
    }
}
