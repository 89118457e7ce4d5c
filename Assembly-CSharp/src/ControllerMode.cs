/// <summary>
/// ChangeControllerMode passes true to _ReopenMagicString only for Bootloader.
/// </summary>
public enum ControllerMode
{
    Manager,
    Bootloader
}
