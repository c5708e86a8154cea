using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Talrelix.Tests;

/// <summary>A listener on 127.0.0.1 that records each request and answers with the given handler.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Func<RecordedRequest, (int Status, string Body)> handler;

    public LocalHttpServer(Func<RecordedRequest, (int Status, string Body)> handler, int port = 0)
    {
        this.handler = handler;
        BaseAddress = new Uri($"http://127.0.0.1:{(port == 0 ? FreePort() : port)}/");
        listener.Prefixes.Add(BaseAddress.ToString());
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    public List<RecordedRequest> Requests { get; } = [];

    public static int FreePort()
    {
        // Binding to port 0 makes the system assign a free port, which is read back and released
        // at once.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Once Dispose closes the listener, GetContextAsync throws, and the catch ends the
                // loop.
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = new RecordedRequest(
                context.Request.HttpMethod,
                context.Request.Url!.AbsolutePath,
                context.Request.Headers,
                await reader.ReadToEndAsync());
            // Adds run on the serving task while a test may read the list, so they are made under
            // a lock on the list.
            lock (Requests)
            {
                Requests.Add(request);
            }

            var (status, body) = handler(request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

internal sealed record RecordedRequest(string Method, string Path, NameValueCollection Headers, string Body)
{
    /// <summary>
    /// The NameValueCollection indexer gives null when the header is absent, which tests compare
    /// against.
    /// </summary>
    public string? Authorization => Headers["Authorization"];
}
