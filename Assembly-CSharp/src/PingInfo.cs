/// <summary>
/// A device's answer to a ping.
/// </summary>
public class PingInfo
{
    public int id = -1;
    public int modelNumber;
    public int firmwareVersion;
}
