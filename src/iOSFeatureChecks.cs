/*
 * Lists the iOS features the build looks for, each with the script API names whose presence marks
 * it as used. iOSFeatureValidator then keeps the names that appear both in that table and in the
 * list of names reported as found, and each of its properties answers for one feature. The name
 * constants are the keys both classes use, so a Feature and the validator property that reads it
 * share one string.
 */
using System.Collections.Generic;
using System.Linq;
using PlayerBuildProgramLibrary;

/// <summary>
/// The iOS features whose use in the game's scripts changes the exported project, each with the
/// script APIs that show it is used.
/// </summary>
internal class iOSFeatureChecks : FeatureChecks
{
    public const string Camera = "Camera";
    public const string Microphone = "Microphone";
    public const string Location = "Location";
    public const string RemoteNotifications = "RemoteNotifications";
    public const string ReplayKit = "ReplayKit";
    public const string GameCenter = "GameCenter";
    public const string IAd = "iAd";
    public const string StoreKit = "StoreKit";
    public const string Controller = "GameController";
    public const string Gyroscope = "Gyroscope";
    public const string Stylus = "Stylus";

    public iOSFeatureChecks(iOSPlayerBuildConfig config)
    {
    }

    /// <summary>
    /// A feature counts as used when any one of its API names is found, so Camera needs only
    /// WebCamTexture or WebCamDevice.
    /// </summary>
    public override Feature[] Features { get; } =
    {
        new Feature { Name = Camera, Apis = new[] { "WebCamTexture", "WebCamDevice" } },
        new Feature { Name = Microphone, Apis = new[] { "Microphone" } },
        new Feature { Name = Location, Apis = new[] { "LocationService" } },
        new Feature { Name = RemoteNotifications, Apis = new[] { "RemoteNotification", "NotificationServices" } },
        new Feature { Name = ReplayKit, Apis = new[] { "ReplayKit" } },
        new Feature { Name = GameCenter, Apis = new[] { "GameCenterPlatform" } },
        new Feature { Name = IAd, Apis = new[] { "ADBannerView", "ADInterstitialAd" } },
        new Feature { Name = StoreKit, Apis = new[] { "RequestStoreReview" } },
        new Feature { Name = Controller, Apis = new[] { "GetJoystickNames" } },
        new Feature { Name = Gyroscope, Apis = new[] { "Gyroscope" } },
        new Feature { Name = Stylus, Apis = new[] { "altitudeAngle", "azimuthAngle" } },
    };
}

/// <summary>
/// Which of the iOS features the linker found in use.
/// </summary>
internal class iOSFeatureValidator
{
    private readonly HashSet<string> m_Used;

    /// <summary>
    /// The set is filled here, so later changes to either input are not seen. A checked name with
    /// no Feature, or a Feature that was never checked, stays out, and duplicates collapse:
    /// [Camera, Camera, Foo] leaves {Camera}.
    /// </summary>
    public iOSFeatureValidator(IEnumerable<Feature> features, IEnumerable<string> checkedList)
    {
        m_Used = new HashSet<string>(features.Select(f => f.Name).Intersect(checkedList));
    }

    /// <summary>
    /// The lookups are case-sensitive, so a checked name of camera would not count.
    /// </summary>
    public bool Camera => m_Used.Contains(iOSFeatureChecks.Camera);
    public bool Microphone => m_Used.Contains(iOSFeatureChecks.Microphone);
    public bool Location => m_Used.Contains(iOSFeatureChecks.Location);
    public bool RemoteNotifications => m_Used.Contains(iOSFeatureChecks.RemoteNotifications);
    public bool ReplayKit => m_Used.Contains(iOSFeatureChecks.ReplayKit);
    public bool GameCenter => m_Used.Contains(iOSFeatureChecks.GameCenter);
    public bool IAd => m_Used.Contains(iOSFeatureChecks.IAd);
    public bool StoreKit => m_Used.Contains(iOSFeatureChecks.StoreKit);
    public bool Controller => m_Used.Contains(iOSFeatureChecks.Controller);
    public bool Gyroscope => m_Used.Contains(iOSFeatureChecks.Gyroscope);
    public bool Stylus => m_Used.Contains(iOSFeatureChecks.Stylus);
}
