/*
 * Holds the fixed tables of asset catalog images: Icon.types lists the app icons by idiom, point
 * size and scale, and SplashScreen.tvOSTypes lists the tvOS launch images. Each entry carries the
 * file name it takes in the Xcode project. Both arrays are built once, and nothing in this file
 * changes them.
 */
namespace UnityEditor.iOS
{
    internal enum ImageIdiom
    {
        iPhone,
        iPad,
        AppleTV,
        iOSMarketing,
    }

    /// <summary>
    /// An app icon of the asset catalog. width and height are in points (83.5 for the iPad Pro),
    /// the image has width * scale pixels.
    /// </summary>
    internal class Icon
    {
        /// <summary>
        /// The constructor always gives width and height the same value, so every icon is square.
        /// </summary>
        public float width;
        public float height;
        public int scale;
        public ImageIdiom idiom;
        public string xcodefile;

        private Icon(float size, int scale, ImageIdiom idiom, string name)
        {
            width = height = size;
            this.scale = scale;
            this.idiom = idiom;
            xcodefile = scale == 1 ? $"{name}.png" : $"{name}@{scale}x.png";
        }

        /// <summary>
        /// Entries that share a name differ only in scale, and so in file name. The iPad Pro icon,
        /// at 83.5 points and scale 2, is 167 pixels per side.
        /// </summary>
        public static readonly Icon[] types =
        {
            new Icon(20, 2, ImageIdiom.iPhone, "Icon-iPhone-Notification"),
            new Icon(20, 3, ImageIdiom.iPhone, "Icon-iPhone-Notification"),
            new Icon(29, 2, ImageIdiom.iPhone, "Icon-iPhone-Settings"),
            new Icon(29, 3, ImageIdiom.iPhone, "Icon-iPhone-Settings"),
            new Icon(40, 2, ImageIdiom.iPhone, "Icon-iPhone-Spotlight"),
            new Icon(40, 3, ImageIdiom.iPhone, "Icon-iPhone-Spotlight"),
            new Icon(60, 2, ImageIdiom.iPhone, "Icon-iPhone"),
            new Icon(60, 3, ImageIdiom.iPhone, "Icon-iPhone"),
            new Icon(20, 1, ImageIdiom.iPad, "Icon-iPad-Notification"),
            new Icon(20, 2, ImageIdiom.iPad, "Icon-iPad-Notification"),
            new Icon(29, 1, ImageIdiom.iPad, "Icon-iPad-Settings"),
            new Icon(29, 2, ImageIdiom.iPad, "Icon-iPad-Settings"),
            new Icon(40, 1, ImageIdiom.iPad, "Icon-iPad-Spotlight"),
            new Icon(40, 2, ImageIdiom.iPad, "Icon-iPad-Spotlight"),
            new Icon(76, 1, ImageIdiom.iPad, "Icon-iPad"),
            new Icon(76, 2, ImageIdiom.iPad, "Icon-iPad"),
            new Icon(83.5f, 2, ImageIdiom.iPad, "Icon-iPad-Pro"),
            new Icon(1024, 1, ImageIdiom.iOSMarketing, "Icon-Store"),
        };
    }

    /// <summary>
    /// A launch image of the tvOS asset catalog, taken from the staging area or else from
    /// defaultSource in the PlayerPackage's SplashScreens folder.
    /// </summary>
    internal class SplashScreen
    {
        public string xcodeFile;
        public bool isPortrait;
        public ImageIdiom idiom;
        public string minOsVersion;
        public string subtype;
        public int scale;
        public string defaultSource;

        /// <summary>
        /// Neither entry sets isPortrait or subtype, so they stay false and null. The two entries
        /// differ only in scale and minOsVersion.
        /// </summary>
        public static readonly SplashScreen[] tvOSTypes =
        {
            new SplashScreen { xcodeFile = "LaunchScreen-tvOS.png", idiom = ImageIdiom.AppleTV, minOsVersion = "9.0", scale = 1, defaultSource = "LaunchScreen-tvOS.png" },
            new SplashScreen { xcodeFile = "LaunchScreen-tvOS@2x.png", idiom = ImageIdiom.AppleTV, minOsVersion = "11.0", scale = 2, defaultSource = "LaunchScreen-tvOS@2x.png" },
        };
    }
}
