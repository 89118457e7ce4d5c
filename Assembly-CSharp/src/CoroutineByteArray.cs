/// <summary>
/// A byte buffer a coroutine fills; _Receive replaces data with each whole received packet.
/// </summary>
public class CoroutineByteArray
{
    public byte[] data;

    public CoroutineByteArray(int length)
    {
        data = new byte[length];
    }
}
