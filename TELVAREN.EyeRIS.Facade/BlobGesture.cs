/*
 * Gesture codes carried by a blob; `NONE` is -2 and no member is 0.
 */
namespace TELVAREN.EyeRIS.Facade
{
    public enum BlobGesture
    {
        NONE = -2,
        RIGHTGSWIPE = 1,
        UPGSWIPE = 2,
        DOWNGSWIPE = 3,
        ERASE = 4,
        DELETE = 5,
        PEN = 6,
        FINGER = 7
    }
}
