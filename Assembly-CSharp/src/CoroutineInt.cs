/// <summary>
/// An int a coroutine hands back; ReadToAsync sets the matched token's index, or -1.
/// </summary>
public class CoroutineInt
{
    public int data;
}
