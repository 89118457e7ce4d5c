/// <summary>
/// Servo control table addresses (the 1024-step servos' table).
/// </summary>
public enum Address_Dynamixel
{
    TORQUE_ENABLE = 24,
    GOAL_POSITION = 30,
    MOVING_SPEED = 32
}
