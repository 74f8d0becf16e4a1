// Stand-in call server (see CallServer.cs): dotnet run --project stubs/CallServer -- PORT [ADDRESS]
// It listens on TCP and UDP PORT of ADDRESS (loopback unless told otherwise) until Ctrl+C.
using System.Net;
using BrataTra.CallServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 5050;
var address = args.Length > 1 ? IPAddress.Parse(args[1]) : IPAddress.Loopback;
await using var server = new CallServer(address, port);
Console.WriteLine($"Stand-in call server listening on {server.Endpoint} (TCP and UDP).");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
