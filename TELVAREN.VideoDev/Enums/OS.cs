/*
 * Lists the host operating system kinds the video code distinguishes.
 */
namespace TELVAREN.VideoDev.Enums
{
    public enum OS
    {
        Windows = 0,
        Unix,
        Unknown
    }
}
