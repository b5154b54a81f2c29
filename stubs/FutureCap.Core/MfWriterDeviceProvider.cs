// Stand-in for the core library: releases the video writer, ending the recording that still runs.
using FutureCap.Helpers;

namespace FutureCap.VideoRecorder.Services.Video
{
    public static class MfWriterDeviceProvider
    {
        public static void Dispose()
        {
            CaptureRunner.EndRecording();
        }
    }
}
