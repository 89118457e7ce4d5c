/// <summary>
/// Splits a value into its two low bytes, little-endian: 300 gives low 0x2C and high 0x01.
/// </summary>
public static class Dynamixel
{
    public static byte getLowByte(int value)
    {
        return (byte)(value & 0xFF);
    }

    public static byte getHighByte(int value)
    {
        return (byte)((value >> 8) & 0xFF);
    }
}
