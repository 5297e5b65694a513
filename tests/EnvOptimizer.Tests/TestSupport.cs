using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using EnvOptimizer.Core.Crypto;
using EnvOptimizer.Core.Models;

namespace EnvOptimizer.Tests;

/// <summary>A fresh folder under the system temp folder, deleted afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("envopt-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

internal static class Loopback
{
    /// <summary>A base URL on this machine at a port nothing listens on.</summary>
    public static string FreeUrl()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>Answers every request with the same status and body, until disposed.</summary>
    public static HttpListener Reply(string url, int status, string body)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        return listener;
    }
}

internal static class ForeignKey
{
    /// <summary>A live lease for the account, signed by the test's own key, not the trusted one.</summary>
    public static SignedEnvelope Lease(RSA key, string account)
    {
        var now = DateTimeOffset.UtcNow;
        return SignedJson.Sign(new LeasePayload("l1", account, "week", "package.week", now.AddDays(-1),
            now.AddDays(6), now, 24, ["f1"], "1.0.0"), key, SignedJson.LeaseSignatureDomain);
    }
}
