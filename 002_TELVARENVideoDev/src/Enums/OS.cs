namespace TELVAREN.VideoDev.Enums
{
    internal enum OS
    {
        Windows = 0,
        Unix,
        Unknown
    }
}
