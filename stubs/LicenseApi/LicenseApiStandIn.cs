// Stand-in for the License API, the licence server that ActivationService posts activation codes
// to. It knows no activation codes, so it refuses every one: each request gets 404 and a short JSON
// error. It never answers 200 and never issues a configuration.
using System.Net;
using System.Text;

namespace TorleRia.Stubs.LicenseApi;

/// <summary>
/// Listens on one HttpListener prefix and refuses every request.
/// </summary>
public sealed class LicenseApiStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenseApiStandIn(string prefix)
    {
        _listener.Prefixes.Add(prefix);
    }

    /// <summary>
    /// Starts listening and answers requests until the token is cancelled or the stand-in is disposed.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        _listener.Start();
        using var registration = cancellationToken.Register(_listener.Stop);
        var body = Encoding.UTF8.GetBytes("{\"error\":\"activation code not found\"}");

        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static async Task Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        using var standIn = new LicenseApiStandIn(prefix);
        Console.WriteLine($"License API stand-in on {prefix}: every activation code is refused. Ctrl+C stops it.");
        await standIn.RunAsync(cts.Token);
    }
}
