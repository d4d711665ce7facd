/*
 * Checks how Configuration reads configuration.xml in the current directory. Each test starts in
 * an empty temporary folder with no document or cache loaded.
 */
namespace TorbeNia.Tests
{
    public class ConfigurationTests : TempFolderTest
    {
        [Fact]
        public void WithoutAFileTheEmbeddedDefaultIsWrittenOutAndRead()
        {
            string clientUrl = Configuration.LoadEntry("ClientUrl");

            Assert.StartsWith("https://", clientUrl);
            // The written file must hold the same value that was returned, which shows the default
            // was written out before being read.
            Assert.Contains($"Entry=\"ClientUrl\" Value=\"{clientUrl}\"", File.ReadAllText(@".\configuration.xml"));
        }

        [Fact]
        public void AnExistingFileIsReadAndAMissingEntryGivesTheDefault()
        {
            WriteConfiguration(("ClientUrl", "http://localhost/client.zip"));

            Assert.Equal("http://localhost/client.zip", Configuration.LoadEntry("ClientUrl"));
            // An entry the file lacks returns the fallback passed in.
            Assert.Equal("fallback", Configuration.LoadEntry("NoSuchEntry", "fallback"));
        }

        [Fact]
        public void BooleanEntriesOtherThanTrueOrFalseGiveTheDefault()
        {
            WriteConfiguration(("StatusToLog", "yes"), ("Enabled", "True"));

            // "yes" is neither True nor False, so the default argument decides the result.
            Assert.False(Configuration.LoadBooleanEntry("StatusToLog", false));
            Assert.True(Configuration.LoadBooleanEntry("StatusToLog", true));
            Assert.True(Configuration.LoadBooleanEntry("Enabled", false));
        }
    }
}
