/*
 * Serves files under Root over HTTP on a free loopback port for download tests. A background
 * thread accepts each request and hands it to the thread pool. There, Answer maps the URL path
 * into Root, replies 404 for a missing file, and otherwise sends either the whole file or the part
 * after a Range offset. Requests is written by pool threads and read by the test thread, so Record
 * and Count both lock it. IgnoreRange and BlockPauseMs are read per request, so a test may change
 * them between requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Test web server on 127.0.0.1 that serves a folder, answering "Range: bytes=N-" with 206 unless
/// told to ignore it, and writing bodies in 1000-byte blocks with an optional pause between them.
/// Every request is recorded as "PATH STATUS RANGE".
/// </summary>
public sealed class StoreServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    public readonly string Root;
    public readonly string Url;
    public readonly List<string> Requests = new List<string>();
    public bool IgnoreRange;
    public int BlockPauseMs;

    public StoreServer(string root)
    {
        Root = root;
        // Binding port 0 lets the system choose a free port, and the probe is stopped so the
        // listener below can bind that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public int Count(string fragment)
    {
        lock (Requests)
        {
            // Matching is by substring, so a fragment can pick out a path, a status such as "206"
            // or a range; an entry looks like "/a.bin 206 bytes=3000-".
            return Requests.FindAll(r => r.Contains(fragment)).Count;
        }
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose closes the listener, and returning then ends this
            // thread.
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            // Each request is answered on its own pool thread, so a body slowed by BlockPauseMs
            // does not hold up accepting the next request.
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
        // The leading slash is trimmed so that Path.Combine keeps Root instead of treating the
        // request path as rooted.
        string file = Path.Combine(Root, path.TrimStart('/'));
        string range = context.Request.Headers["Range"];
        HttpListenerResponse response = context.Response;
        try
        {
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                Record(path, 404, range);
                response.Close();
                return;
            }
            byte[] body = File.ReadAllBytes(file);
            long from = 0;
            if (range != null && !IgnoreRange)
            {
                // Only the open form is parsed: "bytes=3000-" loses its prefix and trailing dash
                // to give 3000, and a 5000-byte file then gets "bytes 3000-4999/5000".
                from = long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
            }
            // Without an honoured range the status stays at the default 200. The record is made
            // before any body is written, so a test sees the request while a paused body is still
            // streaming.
            Record(path, response.StatusCode, range);
            response.ContentLength64 = body.Length - from;
            // From 3000 in a 5000-byte file the blocks are 3000-3999 and 4000-4999; Math.Min
            // shortens a final partial block. Each block is flushed so the pause falls between
            // blocks the client actually receives.
            for (long at = from; at < body.Length; at += 1000)
            {
                response.OutputStream.Write(body, (int)at, (int)Math.Min(1000, body.Length - at));
                response.OutputStream.Flush();
                if (BlockPauseMs > 0) Thread.Sleep(BlockPauseMs);
            }
            response.Close();
        }
        catch (Exception)
        {
            // The downloader closes its size request early; the rest of that body is dropped.
        }
    }

    private void Record(string path, int status, string range)
    {
        lock (Requests)
        {
            Requests.Add(path + " " + status + " " + range);
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}
