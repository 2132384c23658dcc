using System;

namespace TELVAREN.EyeRIS.Facade.Facades
{
    /// <summary>
    /// Signature of IResolutionChangeNotifier.ResolutionChanged.
    /// </summary>
    public delegate void ResolutionChangedHandler(object source, ResolutionChangedEventArgs args);

    /// <summary>
    /// Carries the new screen width and height.
    /// </summary>
    public class ResolutionChangedEventArgs : EventArgs
    {
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }

        public ResolutionChangedEventArgs(int screenWidth, int screenHeight)
        {
            ScreenWidth = screenWidth;
            ScreenHeight = screenHeight;
        }
    }

    /// <summary>
    /// Tells of a change of the screen resolution; the library's caller implements it.
    /// </summary>
    public interface IResolutionChangeNotifier
    {
        event ResolutionChangedHandler ResolutionChanged;
    }
}
