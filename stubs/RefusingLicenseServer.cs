using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Stands in for the licence server in tests: an HTTP listener on 127.0.0.1 at a free port that
/// refuses every request as the server refuses a key (403 with {"ms":"Invalid license key."}).
/// Paths lists the requested paths.
/// </summary>
sealed class RefusingLicenseServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly Uri Endpoint;
    public readonly List<string> Paths = new List<string>();

    public RefusingLicenseServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Endpoint = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
        probe.Stop();
        listener.Prefixes.Add(Endpoint.ToString());
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                lock (Paths) Paths.Add(context.Request.Url.AbsolutePath);
                byte[] body = Encoding.UTF8.GetBytes("{\"ms\":\"Invalid license key.\"}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
        catch (Exception) { } // the listener was closed
    }

    public void Dispose() { listener.Close(); }
}
