/// <summary>
/// String extension helpers, each splitting on one fixed separator or separator set with ordinary
/// string.Split rules: separators are dropped, empty pieces are kept, input without a separator
/// yields a one-element array, and a null string throws. The array-based variants split on any of
/// their characters. SplitXml splits on three string separators for attribute text. Example: a="1"
/// b="2"&gt; gives "a", "1", "b", "2" and a trailing empty string. SplitNewline supplies the name
/// and address pair that DoConnect expects.
/// </summary>
public static class Tool
{
    private const char comma = ',';
    private const char newline = '\n';
    private const char space = ' ';
    private const char colon = ':';
    private const char equal = '=';
    private const char delim = '~';
    private const char bar = '|';
    private static readonly char[] parentheses = { '(', ')' };
    private static readonly char[] braces = { '{', '}' };
    private static readonly char[] brackets = { '[', ']' };
    private static readonly char[] slashes = { '\\', '/' };
    private static readonly string[] xmlSplitor = new string[] { "=\"", "\" ", "\">" };

    public static string[] SplitComma(this string text)
    {
        return text.Split(comma);
    }

    public static string[] SplitNewline(this string text)
    {
        return text.Split(newline);
    }

    public static string[] SplitSpace(this string text)
    {
        return text.Split(space);
    }

    public static string[] SplitColon(this string text)
    {
        return text.Split(colon);
    }

    public static string[] SplitEqual(this string text)
    {
        return text.Split(equal);
    }

    public static string[] SplitDelim(this string text)
    {
        return text.Split(delim);
    }

    public static string[] SplitBar(this string text)
    {
        return text.Split(bar);
    }

    public static string[] SplitParentheses(this string text)
    {
        return text.Split(parentheses);
    }

    public static string[] SplitBraces(this string text)
    {
        return text.Split(braces);
    }

    public static string[] SplitBrackets(this string text)
    {
        return text.Split(brackets);
    }

    public static string[] SplitSlashes(this string text)
    {
        return text.Split(slashes);
    }

    public static string[] SplitXml(this string text)
    {
        return text.Split(xmlSplitor, System.StringSplitOptions.None);
    }
}
