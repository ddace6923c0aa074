// Stand-in for the relay server, for local runs and tests only.
// Start: dotnet run --project stubs/relay [-- --port 5099]; RELAY_PORT sets the port as well.
using Countdown.RelayStub;

var port = 5099;
var index = Array.IndexOf(args, "--port");
var text = index >= 0 && index + 1 < args.Length ? args[index + 1] : Environment.GetEnvironmentVariable("RELAY_PORT");
if (!string.IsNullOrWhiteSpace(text) && (!int.TryParse(text, out port) || port is < 1 or > 65535))
{
    Console.Error.WriteLine($"bad port: {text}");
    return 2;
}

var app = RelayServer.Build(port);
Console.WriteLine($"relay stand-in on ws://127.0.0.1:{port}/relay");
await app.RunAsync();
return 0;
