// Stand-in for the core library: the card data handed in with a capture.
namespace FutureCap.Helpers
{
    public class ScreenshotRequest
    {
    }
}
