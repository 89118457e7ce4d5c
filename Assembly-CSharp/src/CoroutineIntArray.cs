/// <summary>
/// An int array a coroutine fills in place; the second constructor keeps the caller's array rather
/// than copying it.
/// </summary>
public class CoroutineIntArray
{
    public int[] data;

    public CoroutineIntArray(int length)
    {
        data = new int[length];
    }

    public CoroutineIntArray(int[] data)
    {
        this.data = data;
    }
}
