/*
 * A plain stand-in for the hosted model, image, speech and translation services (OpenAI, Azure
 * OpenAI, Anthropic, DashScope, Azure Translator, DeepL) and for a local Ollama server, which no
 * package here can provide. The hosted services are answered on a Kestrel HTTPS endpoint reached
 * through an HTTPS proxy on 127.0.0.1 that tunnels every CONNECT to it; its certificate names the
 * real hosts and is signed by a CA made at start and trusted in the current user's Root store
 * until shutdown. Ollama's API is served on plain HTTP at its own port.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace StandIn;

public sealed class StandInServer : IAsyncDisposable
{
    private static readonly string[] Hosts =
    {
        "api.openai.com", "*.openai.azure.com", "api.anthropic.com", "dashscope.aliyuncs.com",
        "api.cognitive.microsofttranslator.com", "api-free.deepl.com"
    };

    private readonly WebApplication _app;
    private readonly TcpListener _proxy;
    private readonly X509Certificate2 _ca;
    private readonly CancellationTokenSource _stopping = new();
    private int _disposed;

    public Uri ProxyUri { get; }
    public string OllamaUrl { get; }

    private StandInServer(WebApplication app, TcpListener proxy, X509Certificate2 ca, string ollamaUrl)
    {
        _app = app;
        _proxy = proxy;
        _ca = ca;
        OllamaUrl = ollamaUrl;
        ProxyUri = new Uri($"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}");
    }

    /// <summary>Starts the services; a port of 0 takes a free one.</summary>
    public static async Task<StandInServer> StartAsync(int proxyPort = 0, int ollamaPort = 11434)
    {
        var (ca, serverCertificate) = MakeCertificates();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(ca);
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(serverCertificate));
            kestrel.Listen(IPAddress.Loopback, ollamaPort);
        });
        var app = builder.Build();
        Services.Map(app);
        await app.StartAsync();

        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        var httpsPort = new Uri(addresses.First(a => a.StartsWith("https:"))).Port;
        var ollamaUrl = addresses.First(a => a.StartsWith("http:"));

        var proxy = new TcpListener(IPAddress.Loopback, proxyPort);
        proxy.Start();
        var server = new StandInServer(app, proxy, ca, ollamaUrl);
        _ = server.AcceptAsync(httpsPort);
        return server;
    }

    private async Task AcceptAsync(int httpsPort)
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _proxy.AcceptTcpClientAsync(_stopping.Token);
            }
            catch
            {
                return;
            }
            _ = TunnelAsync(client, httpsPort);
        }
    }

    /// <summary>Answers one CONNECT and then copies bytes both ways to the HTTPS endpoint.</summary>
    private static async Task TunnelAsync(TcpClient client, int httpsPort)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var header = new StringBuilder();
                var one = new byte[1];
                while (!header.ToString().EndsWith("\r\n\r\n"))
                {
                    if (await stream.ReadAsync(one) == 0)
                        return;
                    header.Append((char)one[0]);
                }
                if (!header.ToString().StartsWith("CONNECT ", StringComparison.OrdinalIgnoreCase))
                {
                    await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                    return;
                }

                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
                await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                var target = upstream.GetStream();
                await Task.WhenAny(stream.CopyToAsync(target), target.CopyToAsync(stream));
            }
            catch (IOException)
            {
            }
            catch (SocketException)
            {
            }
        }
    }

    private static (X509Certificate2 ca, X509Certificate2 server) MakeCertificates()
    {
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddDays(7);

        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest($"CN=AssistantDLL7 stand-in CA {Guid.NewGuid():N}", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var caWithKey = caRequest.CreateSelfSigned(notBefore, notAfter);

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=api.openai.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in Hosts)
            names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(caWithKey, true, false));
        using var signed = request.Create(caWithKey, notBefore, notAfter, RandomNumberGenerator.GetBytes(16));
        using var withKey = signed.CopyWithPrivateKey(key);

        var ca = X509CertificateLoader.LoadCertificate(caWithKey.RawData);
        var server = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
        return (ca, server);
    }

    /// <summary>Completes when the host is told to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync()
    {
        return _app.WaitForShutdownAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;
        _stopping.Cancel();
        _proxy.Stop();
        await _app.StopAsync();
        await _app.DisposeAsync();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(_ca);
    }
}
