// Stand-in for the Taldeno API server: the command line start, run until killed:
//   dotnet run --project stubs/Server -- --urls https://localhost:5443 [--kill-switch]
namespace Taldeno.Server;

public static class Program
{
    public static void Main(string[] args)
    {
        var i = Array.IndexOf(args, "--urls");
        var url = i >= 0 && i + 1 < args.Length ? args[i + 1] : "https://localhost:5443";
        var app = StandIn.Start(url, args.Contains("--kill-switch"));
        Console.WriteLine($"Taldeno server stand-in listening on {string.Join(", ", app.Urls)}"
            + (args.Contains("--kill-switch") ? " (kill switch: every answer is 410)" : ""));
        app.WaitForShutdown();
    }
}
