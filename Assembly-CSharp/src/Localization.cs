/// <summary>
/// Texts are written in English in the code, and English is the only language here, so a text is
/// its own translation.
/// </summary>
public class Localization : SingletonBase<Localization>
{
    public string Get(string key)
    {
        return key;
    }
}
