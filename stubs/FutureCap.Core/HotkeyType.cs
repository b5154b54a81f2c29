// Stand-in for the core library: the capture kinds that the capture host parses.
namespace FutureCap.Models.Enums
{
    public enum HotkeyType
    {
        None,
        RectRegion,
        Panorama,
        FullScreen,
        ActiveWin,
        CustomWin,
        RegionVideo,
        FullScreenVideo,
        ActiveWinVideo,
        CustomWinVideo
    }
}
