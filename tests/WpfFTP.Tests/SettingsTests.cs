/*
 * Checks that FTPUploadSettings.Load falls back to usable settings. An unreadable or missing file
 * gives the defaults, and a partly filled file keeps its valid values while bad or absent ones get
 * defaults.
 */
using System.IO;
using Xunit;

namespace WpfFTP.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Defaults are no signup link, an empty host, Count 5 and WaitTime 10000.
        /// </summary>
        static void AssertDefaults(FTPUploadSettings settings)
        {
            Assert.Null(settings.SignupLink);
            Assert.Equal("", settings.AccessSettings.Host);
            Assert.Equal(5, settings.FileSettings.Count);
            Assert.Equal(10000, settings.FileSettings.WaitTime);
        }

        [Fact]
        public void MissingOrUnreadableFileGivesDefaults()
        {
            string fileName = Path.GetTempFileName();
            // First non-XML content, then the same path after deleting it, so both a parse failure
            // and a missing file are covered.
            File.WriteAllText(fileName, "this is not XML");
            AssertDefaults(FTPUploadSettings.Load(fileName));
            File.Delete(fileName);
            AssertDefaults(FTPUploadSettings.Load(fileName));
        }

        [Fact]
        public void LoadedFileIsCheckedAndFilledIn()
        {
            string fileName = Path.GetTempFileName();
            // A signup link that is not a link, a Count of 0 and a WaitTime of 250, with no access
            // settings at all.
            File.WriteAllText(fileName,
                "<Config><SignupLink>not a link</SignupLink><Tries><Count>0</Count><WaitTime>250</WaitTime></Tries></Config>");
            FTPUploadSettings settings = FTPUploadSettings.Load(fileName);
            File.Delete(fileName);

            // The invalid link becomes null, Count 0 is replaced by 5, the missing host becomes
            // empty, and WaitTime 250 is kept.
            Assert.Null(settings.SignupLink);
            Assert.Equal("", settings.AccessSettings.Host);
            Assert.Equal(5, settings.FileSettings.Count);
            Assert.Equal(250, settings.FileSettings.WaitTime);
        }
    }
}
