// Stand-in for the Taldeno API server: the in-process entry (StandIn.Start) used by Program and the tests.
// Kestrel over HTTPS with the certificate made by make-cert.sh; each instance keeps its own state.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Taldeno.Server;

public static class StandIn
{
    /// <summary>Builds, starts and returns the stand-in listening on url (e.g. https://localhost:5443;
    /// port 0 picks a free port, read it back from app.Urls). With killSwitch every request gets 410.</summary>
    public static WebApplication Start(string url, bool killSwitch = false)
    {
        var uri = new Uri(url);
        if (uri.Port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            uri = new UriBuilder(uri) { Port = ((IPEndPoint)probe.LocalEndpoint).Port }.Uri;
            probe.Stop();
        }
        var baseUrl = uri.GetLeftPart(UriPartial.Authority);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(baseUrl);
        if (uri.Scheme == "https")
        {
            var pfx = Environment.GetEnvironmentVariable("TALDENO_CERT") is { Length: > 0 } p ? p
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".taldeno-cert", "localhost.pfx");
            if (!File.Exists(pfx)) throw new FileNotFoundException($"No certificate at {pfx}: run stubs/Server/make-cert.sh", pfx);
            var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
            builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        }

        var app = builder.Build();
        var api = new Api(baseUrl);
        app.Run(async context =>
        {
            var request = context.Request;
            if (killSwitch)
            {
                context.Response.StatusCode = StatusCodes.Status410Gone;
                return;
            }
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            var method = request.Headers["X-Http-Method-Override"].FirstOrDefault() ?? request.Method;
            var reply = api.Handle(method, request.Path + request.QueryString, body, request.Headers.Authorization.FirstOrDefault());
            context.Response.StatusCode = reply.Status;
            if (reply.Jwt != null) context.Response.Headers["JWT"] = reply.Jwt;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(reply.Text);
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
