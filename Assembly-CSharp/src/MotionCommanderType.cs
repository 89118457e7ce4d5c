/// <summary>
/// Names the commander kinds; Unknown comes first, so it is the enum's default value.
/// </summary>
public enum MotionCommanderType
{
    Unknown,
    Packet,
    String
}
