/*
 * Enumerations that name camera image properties and select which figure of a property is meant:
 * current, minimum, maximum or default.
 */
namespace TELVAREN.VideoDev.Enums
{
    /// <summary>
    /// A property value type
    /// </summary>
    public enum PropertyType
    {
        Value,
        Minimum,
        Maximum,
        Default
    }

	/// <summary>
	/// Member order gives the implicit values Brightness 0 through Exposure 9.
	/// </summary>
	public enum PropertyValue
    {
        Brightness, 
        Contrast,
        Saturation,
        WhiteBalanceAuto,
        Gamma,
        WhiteBalance,
        Sharpness,
        BacklightCompensation,
        ExposureAuto,
        Exposure
    }
}
