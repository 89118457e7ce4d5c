public class CoroutineCommResult
{
    /// <summary>
    /// UNKNOWN until an exchange ends, so a retry loop on "not RX_SUCCESS" runs at least once.
    /// </summary>
    public COMM_RESULT data = COMM_RESULT.UNKNOWN;

    public override string ToString()
    {
        return data.ToString();
    }
}
