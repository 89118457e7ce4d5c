// Stand-in for the Bluetooth LE plug-in (not rebuilt): its log, which goes to the engine's log.
public static class BluetoothLEHardwareInterface
{
    public static void Log(string message)
    {
        UnityEngine.Debug.Log(message);
    }
}
