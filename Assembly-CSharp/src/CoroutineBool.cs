/// <summary>
/// A value a coroutine hands back to its caller.
/// </summary>
public class CoroutineBool
{
    public bool data;
}
