using System.IO;
using Updater.Helpers;
using Xunit;

namespace Updater.Tests
{
    public class ProxyTransferTests
    {
        [Fact]
        public void LoadsAllValuesAndDeletesTheFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"ProxyAddress\":\"http://proxy.local\",\"ProxyPort\":\"3128\",\"Username\":\"user\",\"Password\":\"secret\"}");

            Assert.True(ProxyTransfer.TryLoadAndDelete(path, out var settings));

            Assert.Equal("http://proxy.local", settings.ProxyAddress);
            Assert.Equal("3128", settings.ProxyPort);
            Assert.Equal("user", settings.Username);
            Assert.Equal("secret", settings.Password);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void MissingOrUnreadableFileGivesFalse()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "not json");

            Assert.False(ProxyTransfer.TryLoadAndDelete(path, out var settings));
            Assert.Null(settings);
            Assert.False(ProxyTransfer.TryLoadAndDelete(path + ".missing", out settings));
            Assert.Null(settings);
        }
    }
}
