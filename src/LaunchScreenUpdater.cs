/*
 * Fills a launch screen template by plain string replacement. The two public methods differ only
 * in whether they pass the relative or the constant image sizes to Update, which maps each
 * placeholder to a number and replaces it throughout the text. Numbers are printed with the
 * invariant culture, so a decimal point, never a comma, reaches the template.
 */
using System.Collections.Generic;
using System.Globalization;

namespace UnityEditor.iOS
{
    /// <summary>
    /// Fills the launch screen storyboard templates of the PlayerPackage: their placeholders take
    /// the image sizes of one idiom, the image size on screen and the background colour.
    /// </summary>
    internal static class LaunchScreenUpdater
    {
        /// <summary>
        /// An iPad idiom reads only the iPad fields and any other idiom reads only the iPhone ones;
        /// background is read for every idiom.
        /// </summary>
        internal class XibWithBackgroundData
        {
            public float iPhonePortraitWidth;
            public float iPhonePortraitHeight;
            public float iPhoneLandscapeWidth;
            public float iPhoneLandscapeHeight;
            public float iPhonePortraitRelativeHorizontalSize;
            public float iPhoneLandscapeRelativeVerticalSize;
            public float iPhonePortraitHorizontalSize;
            public float iPhoneLandscapeVerticalSize;
            public float iPadWidth;
            public float iPadHeight;
            public float iPadRelativeVerticalSize;
            public float iPadVerticalSize;
            // Red, green, blue and alpha from 0 to 1.
            public float[] background;
        }

        public static string UpdateStringForBackgroundRelative(string template, XibWithBackgroundData data, ImageIdiom idiom)
        {
            return Update(template, data, idiom, data.iPhonePortraitRelativeHorizontalSize, data.iPhoneLandscapeRelativeVerticalSize, data.iPadRelativeVerticalSize);
        }

        public static string UpdateStringForBackgroundConstant(string template, XibWithBackgroundData data, ImageIdiom idiom)
        {
            return Update(template, data, idiom, data.iPhonePortraitHorizontalSize, data.iPhoneLandscapeVerticalSize, data.iPadVerticalSize);
        }

        private static string Update(string template, XibWithBackgroundData data, ImageIdiom idiom, float portraitSize, float landscapeSize, float iPadSize)
        {
            // A background with fewer than four entries throws IndexOutOfRangeException here,
            // before the template is touched.
            var values = new Dictionary<string, float>
            {
                { "__BG_RED__", data.background[0] },
                { "__BG_GREEN__", data.background[1] },
                { "__BG_BLUE__", data.background[2] },
                { "__BG_ALPHA__", data.background[3] },
            };
            // AppleTV and iOSMarketing take the iPhone branch too. Placeholders of the branch not
            // taken stay in the text unchanged.
            if (idiom == ImageIdiom.iPad)
            {
                values["__IPAD_WIDTH__"] = data.iPadWidth;
                values["__IPAD_HEIGHT__"] = data.iPadHeight;
                values["__IPAD_SIZE__"] = iPadSize;
            }
            else
            {
                values["__PORTRAIT_WIDTH__"] = data.iPhonePortraitWidth;
                values["__PORTRAIT_HEIGHT__"] = data.iPhonePortraitHeight;
                values["__LANDSCAPE_WIDTH__"] = data.iPhoneLandscapeWidth;
                values["__LANDSCAPE_HEIGHT__"] = data.iPhoneLandscapeHeight;
                values["__PORTRAIT_SIZE__"] = portraitSize;
                values["__LANDSCAPE_SIZE__"] = landscapeSize;
            }

            // Every occurrence of a key is replaced, and a key absent from the template is
            // skipped. For example, a red of 0.5 gives 0.5 and an alpha of 1 gives 1, not 1.0.
            foreach (var value in values)
                template = template.Replace(value.Key, value.Value.ToString(CultureInfo.InvariantCulture));
            return template;
        }
    }
}
