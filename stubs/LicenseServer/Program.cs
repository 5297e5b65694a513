// Stand-in for the licence server, which can't be had. It never issues a session, lease, catalog
// or package key: it answers every request with HTTP 403 and an ApiError "license_refused". It
// holds and makes no key.
using System.Net;
using System.Text.Json;
using EnvOptimizer.Core;
using EnvOptimizer.Core.Config;
using EnvOptimizer.Core.Models;

namespace LicenseServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var config = ServerConfig.Load(args.Length > 0 ? args[0] : "server.json");
        using var listener = Start(config.Listen);
        Console.WriteLine($"Licence-server stand-in on {config.Listen}: refusing every request.");
        await ServeAsync(listener);
    }

    public static HttpListener Start(string listen)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(listen.TrimEnd('/') + "/");
        listener.Start();
        return listener;
    }

    /// <summary>Answers until the listener is stopped.</summary>
    public static async Task ServeAsync(HttpListener listener)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(
            new ApiError("license_refused", "This licence-server stand-in refuses every request."), JsonDefaults.Options);
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath}");
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }
}
