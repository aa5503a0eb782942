/*
 * Checks CredentialProvider and the translation lookups. Remembered credentials must survive a
 * save and a fresh read from the same XML file, and clearing must empty them. User names are
 * matched against a regular expression passed in, and translation keys resolve through
 * FTP.Translations and ConfigBase.Translation.
 */
using System.IO;
using DentalConfig;
using Xunit;

namespace WpfFTP.Tests
{
    public class LoginTests
    {
        [Fact]
        public void RememberedCredentialsAreStoredAndCleared()
        {
            // The random subfolder does not exist beforehand; the Directory.Delete at the end
            // relies on saving having created it.
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Credentials.xml");
            CredentialProvider provider = new CredentialProvider(fileName);
            provider.Username = "dentist@example.com";
            provider.Password = "secret";
            // Passing true asks for the credentials to be remembered, which the reread checks
            // through RememberCredentials.
            provider.SaveCredentials(true);

            CredentialProvider reread = new CredentialProvider(fileName);
            Assert.Equal("dentist@example.com", reread.Username);
            Assert.Equal("secret", reread.Password);
            Assert.True(reread.RememberCredentials);

            // After clearing, a new provider reads empty strings, not null, and
            // RememberCredentials is false.
            reread.ClearCredentials(true);
            CredentialProvider cleared = new CredentialProvider(fileName);
            Assert.Equal("", cleared.Username);
            Assert.Equal("", cleared.Password);
            Assert.False(cleared.RememberCredentials);
            Directory.Delete(Path.GetDirectoryName(fileName), true);
        }

        [Fact]
        public void UserNameIsCheckedAgainstTheExpression()
        {
            CredentialProvider provider = new CredentialProvider(Path.GetRandomFileName());
            const string expression = @"^[^@\s]+@[^@\s]+$";
            Assert.True(provider.IsValidUserName("dentist@example.com", expression));
            Assert.False(provider.IsValidUserName("dentist example", expression));
        }

        [Fact]
        public void TranslationsComeFromTheStringsFile()
        {
            Assert.Equal("Temporary failure: ", FTP.Translations["WpfFTP.Messages.TemporaryFailure"]);
            // An unknown key comes back as the key itself instead of failing.
            Assert.Equal("No.Such.Key", FTP.Translations["No.Such.Key"]);

            string text = "unchanged";
            // On a miss, TryTranslate returns false and leaves the ref argument as it was.
            Assert.False(ConfigBase.Translation.TryTranslate("No.Such.Key", ref text));
            Assert.Equal("unchanged", text);
            Assert.True(ConfigBase.Translation.TryTranslate("Username.InvalidDataMessage", ref text));
            // The message carries a {0} placeholder for string formatting.
            Assert.Contains("{0}", text);
        }
    }
}
