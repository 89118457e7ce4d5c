using System.IO.Ports;

/// <summary>
/// Holds the one serial port to the controller.
/// </summary>
public static class SerialPortCTRL
{
    public static SerialPort port;

    /// <summary>
    /// Opens the port at 57600 baud. The read timeout is short, because the link's read loop reads
    /// until a timeout says that nothing is pending.
    /// </summary>
    public static bool openPort(string address)
    {
        closePort();
        port = new SerialPort(address, 57600);
        port.ReadTimeout = 1;
        port.WriteTimeout = 1000;
        port.DtrEnable = true;
        port.Open();
        return port.IsOpen;
    }

    public static void closePort()
    {
        if (port != null)
        {
            if (port.IsOpen)
            {
                port.Close();
            }
            port = null;
        }
    }
}
