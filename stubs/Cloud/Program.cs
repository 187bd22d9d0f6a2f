// Stand-in for the Garrera cloud (Bocas, Puerto, inspector): start-up, the command line, the file
// server, the Application Insights ingestion endpoint and the standard-input commands.
//
//   dotnet run --project stubs/Cloud -- --urls http://127.0.0.1:5080 [--files DIR]
//        [--azurite http://127.0.0.1:10000] [--container filecontent] [--ping 5] [--pingMethod pingPong]
//        [--maxInlineKb 512] [--maxStreamUploadKb 10240] [--rpcTimeout 300]
//   dotnet run --project stubs/Cloud -- encrypt <text>...   (Base64 for the SetAccess frame)
//   dotnet run --project stubs/Cloud -- decrypt <base64>...
//
// Standard input, one command a line:
//   <FrameType> [<json>]                       a Bocas frame, e.g.  AskForProxyVersion {}
//   PUERTO <method> [<json-args-array>]         e.g.  PUERTO PingConnector [{}]
//   INSPECTOR <method> [<json-args-array>]      e.g.  INSPECTOR WriteToMonitor ["hello"]
//   STATUS | HELP
using System.IO.Compression;
using System.Text;

namespace Garrera.Cloud.StandIn;

public static class Program
{
    internal static int PingSeconds = 5;
    internal static int MaxInlineKb = 512;
    internal static int MaxStreamUploadKb = 10240;
    internal static int RpcTimeoutSeconds = 300;
    internal static string AzuriteBlobEndpoint = "http://127.0.0.1:10000";
    internal static string BlobContainer = "filecontent";
    internal static string PingMethod; // null: Puerto pings with the Connector's PingMethodToUse

    internal static CancellationToken Stopping;
    private static readonly object OutLock = new();

    internal static void Out(string line)
    {
        lock (OutLock)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }

    public static async Task<int> Main(string[] args)
    {
        if (args.Length > 0 && (args[0] == "encrypt" || args[0] == "decrypt"))
        {
            if (args.Length == 1)
            {
                Console.Error.WriteLine($"usage: {args[0]} <value>...");
                return 2;
            }
            foreach (var value in args.Skip(1))
                Console.WriteLine(args[0] == "encrypt" ? GarreraCrypto.EncryptToBase64(value) : GarreraCrypto.DecryptFromBase64(value));
            return 0;
        }

        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        var config = builder.Configuration;
        PingSeconds = config.GetValue("ping", PingSeconds);
        MaxInlineKb = config.GetValue("maxInlineKb", MaxInlineKb);
        MaxStreamUploadKb = config.GetValue("maxStreamUploadKb", MaxStreamUploadKb);
        RpcTimeoutSeconds = config.GetValue("rpcTimeout", RpcTimeoutSeconds);
        AzuriteBlobEndpoint = config["azurite"] ?? AzuriteBlobEndpoint;
        BlobContainer = config["container"] ?? BlobContainer;
        PingMethod = config["pingMethod"];
        var filesDir = Path.GetFullPath(config["files"] ?? DefaultFilesDir());
        Directory.CreateDirectory(filesDir);

        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));

        var app = builder.Build();
        Stopping = app.Lifetime.ApplicationStopping;
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
        // Files first, before routing, so the fallback endpoint does not hide them.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(filesDir),
            RequestPath = "/files",
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
            OnPrepareResponse = f => Out($"FILES -> {f.Context.Request.Path} ({f.File.Length} bytes)"),
        });
        app.UseRouting();

        app.MapPost("/api/gate/login", Bocas.Login);
        app.Map("/api/gate/get", Bocas.Conversation);
        app.Map("/puerto/datachannel", ctx => RpcChannels.Accept(ctx, "PUERTO"));
        app.Map("/inspector", ctx => RpcChannels.Accept(ctx, "INSPECTOR"));
        app.MapPost("/v2/track", Track);
        app.MapPost("/v2.1/track", Track);
        app.MapFallback("{**path}", ctx =>
        {
            Out($"HTTP ?? {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} (404)");
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        });

        await app.StartAsync();
        Out($"CLOUD stand-in up: files from {filesDir}, blobs on {AzuriteBlobEndpoint}/devstoreaccount1/{BlobContainer}. Type HELP for the commands.");
        _ = Task.Run(() => ReadStandardInput(app.Lifetime.ApplicationStopping));
        await app.WaitForShutdownAsync();
        return 0;
    }

    private static string DefaultFilesDir()
    {
        // stubs/Cloud/files: found from the build output (bin/<cfg>/<tfm>/) by looking for Cloud.csproj.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Cloud.csproj")))
                return Path.Combine(dir.FullName, "files");
        return "files";
    }

    /// <summary>Application Insights ingestion: newline-delimited JSON, gzip or plain.</summary>
    private static async Task Track(HttpContext ctx)
    {
        using var raw = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(raw);
        var bytes = raw.ToArray();
        if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
        {
            using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var unzipped = new MemoryStream();
            await gzip.CopyToAsync(unzipped);
            bytes = unzipped.ToArray();
        }
        var items = Encoding.UTF8.GetString(bytes).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        foreach (var item in items)
            Out($"AI <- {item}");
        ctx.Response.ContentType = "application/json";
        // Every non-blank line is counted as both received and accepted, and errors is always
        // empty, whatever the items hold; the real Application Insights ingestion endpoint
        // validates each item and lists the rejected ones in errors.
        await ctx.Response.WriteAsync($"{{\"itemsReceived\":{items.Count},\"itemsAccepted\":{items.Count},\"errors\":[]}}");
    }

    private static async Task ReadStandardInput(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            string line;
            try { line = await Console.In.ReadLineAsync(stopping); }
            catch (OperationCanceledException) { return; }
            if (line == null) return; // end of input: go on serving
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var parts = line.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            var rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0].ToUpperInvariant())
            {
                case "PUERTO":
                case "INSPECTOR":
                    RpcChannels.InvokeLine(parts[0].ToUpperInvariant(), rest);
                    break;
                case "STATUS":
                    Bocas.Status();
                    RpcChannels.Status();
                    break;
                case "HELP":
                    Out("HELP <FrameType> [json]  |  PUERTO <method> [json-args-array]  |  INSPECTOR <method> [json-args-array]  |  STATUS");
                    break;
                default:
                    await Bocas.SendLine(parts[0], rest);
                    break;
            }
        }
    }
}
