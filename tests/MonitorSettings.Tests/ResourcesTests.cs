/*
 * Checks the generated Resources class by reflection: its public static string properties are the
 * language texts and its Bitmap properties are the images. The fixed counts of 30 and 19 must
 * change whenever a language or image is added or removed. Each text must split into exactly two
 * lines, the heading and caption that MSettingWindow reads as texts[0] and texts[1].
 */
using System;
using System.Linq;
using System.Reflection;
using MonitorSettings.Properties;
using Xunit;

namespace MonitorSettings.Tests
{
    public class ResourcesTests
    {
        private static PropertyInfo[] Members(string typeName)
        {
            // Matching the exact type name leaves out ResourceManager and Culture, whose types
            // differ.
            return typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType.FullName == typeName).ToArray();
        }

        [Fact]
        public void EveryLanguageHasHeadingAndButtonCaption()
        {
            PropertyInfo[] languages = Members("System.String");
            Assert.Equal(30, languages.Length);
            foreach (PropertyInfo language in languages)
            {
                string text = (string)language.GetValue(null);
                Assert.True(text != null, language.Name + " is missing");
                // Uses the same split as the window's constructor, so a \r\n ending counts as one
                // line break.
                string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.True(lines.Length == 2, language.Name + " has " + lines.Length + " lines");
            }
            Assert.Equal("Brightness\nOK", Resources.en);
        }

        [Fact]
        public void EveryBitmapLoads()
        {
            PropertyInfo[] bitmaps = Members("System.Drawing.Bitmap");
            Assert.Equal(19, bitmaps.Length);
            foreach (PropertyInfo bitmap in bitmaps)
            {
                Assert.True(bitmap.GetValue(null) != null, bitmap.Name + " is missing");
            }
        }
    }
}
