// Stand-in, not part of the product: a plain account and licence service for the designer app on
// this machine. It listens on 127.0.0.1 only and, as a licence server that grants nothing, refuses
// every sign-in: each login, register and session request gets 401 Unauthorized, and logout is
// accepted (204 No Content). Anything else is 404.
// Start by hand: dotnet run --project stubs/AccountService [-- --port N]
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace SubwooferPhysics.StandIns;

public sealed class AccountService : IDisposable
{
    /// <summary>The port that the app's account settings name (Resources/ZennoRoAccount.json).</summary>
    public const int DefaultPort = 28417;

    readonly HttpListener _listener = new();

    public AccountService(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!_listener.IsListening) { return; }
            string route = context.Request.Url.AbsolutePath;
            context.Response.StatusCode =
                route == "/v1/logout" && context.Request.HttpMethod == "POST" ? 204 :
                route is "/v1/login" or "/v2/login" or "/v1/register" or "/v1/session" or "/v2/session" ? 401 : 404;
            context.Response.ContentLength64 = 0;
            Console.WriteLine($"{context.Request.HttpMethod} {route} -> {context.Response.StatusCode}");
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    static void Main(string[] args)
    {
        int at = Array.IndexOf(args, "--port");
        int port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : DefaultPort;
        using var service = new AccountService(port);
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        Console.WriteLine($"Account service stand-in on http://127.0.0.1:{port} (refuses every sign-in). Ctrl+C stops it.");
        stop.Wait();
    }
}
