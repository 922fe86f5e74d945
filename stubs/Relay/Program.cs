// Stand-in rendezvous server (see RelayServer.cs). Usage: <port> [address]; loopback by default.
using System.Net;
using PriraLia.Stubs.Relay;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: <port> [address]");
    return 2;
}
var address = args.Length > 1 ? IPAddress.Parse(args[1]) : IPAddress.Loopback;
using var server = new RelayServer(address, int.Parse(args[0]));
Console.WriteLine($"Relay stand-in listening on {address}:{server.Port}");
server.Run();
return 0;
