// Stand-in for the core library: Media Foundation start and end for the video recorder.
using System.Runtime.InteropServices;

namespace FutureCap.VideoRecorder.Services.Video
{
    public static class MfManager
    {
        private const int MfVersion = 0x00020070;
        private const int MfStartupFull = 0;

        [DllImport("mfplat.dll")]
        private static extern int MFStartup(int version, int flags);

        [DllImport("mfplat.dll")]
        private static extern int MFShutdown();

        public static void Startup()
        {
            Marshal.ThrowExceptionForHR(MFStartup(MfVersion, MfStartupFull));
        }

        public static void Shutdown()
        {
            Marshal.ThrowExceptionForHR(MFShutdown());
        }
    }
}
