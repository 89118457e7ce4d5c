/// <summary>
/// Text a coroutine hands back; ReadToAsync leaves it empty when time runs out.
/// </summary>
public class CoroutineString
{
    public string data;
}
