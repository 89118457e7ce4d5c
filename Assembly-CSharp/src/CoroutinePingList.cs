/*
 * Holds ping answers: _Ping clears the list before sending, then adds one PingInfo for each reply.
 */
using System.Collections.Generic;

public class CoroutinePingList
{
    public List<PingInfo> data = new List<PingInfo>();
}
