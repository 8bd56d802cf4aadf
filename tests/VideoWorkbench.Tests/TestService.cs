/*
 * Runs an HTTP server on the loopback address that builds each reply from a delegate, which gets
 * the request and its body read as UTF-8. The constructor picks a free port, starts listening and
 * serves requests one after another on a background task. DisposeAsync stops the server by closing
 * the listener and then waits for that task to end.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VideoWorkbench.Tests;

/// <summary>A service on this machine that answers each request from the request itself.</summary>
internal sealed class TestService : IAsyncDisposable
{
    private readonly HttpListener listener = new();
    private readonly Task loop;
    internal Uri Base { get; }

    internal TestService(Func<HttpListenerRequest, string, (int Status, string Body)> answer)
    {
        // Port 0 lets the system choose an unused port. The probe is stopped straight away so that
        // HttpListener can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Clients get the /api/v1/ base, while the listener prefix covers the whole port.
        Base = new($"http://localhost:{port}/api/v1/");
        loop = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // When DisposeAsync closes the listener, the pending GetContextAsync throws. That
                // exception is the only way the loop ends.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
                var (status, text) = answer(context.Request, body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
                context.Response.Close();
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        listener.Close();
        // Awaiting the loop makes disposal wait until the request being answered has been closed.
        await loop;
    }
}
