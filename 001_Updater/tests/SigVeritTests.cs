using System.IO;
using Updater.Helpers;
using Xunit;

namespace Updater.Tests
{
    public class SigVeritTests
    {
        [Fact]
        public void UnsignedOrMissingFileIsNotTrusted()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
            try
            {
                Assert.False(SigVerit.VerifyDigitalSignature(path));
                Assert.False(SigVerit.VerifyDigitalSignature(path + ".missing"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
