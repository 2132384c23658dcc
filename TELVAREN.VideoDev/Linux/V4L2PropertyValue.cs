/*
 * Gives each property the numeric V4L2 control identifier, using the same member names as the
 * PropertyValue enum.
 */
namespace TELVAREN.VideoDev.Linux
{
	public enum V4L2PropertyValue
    {
        Brightness = 9963776,
        Contrast = 9963777,
        Saturation = 9963778,
        WhiteBalanceAuto = 9963788,
        Gamma = 9963792,
        WhiteBalance = 9963802,
        Sharpness = 9963803,
        BacklightCompensation = 9963804,
        ExposureAuto = 10094849,
        Exposure = 10094850
    }
}
