// Stand-in for an Obtavia groupware server: `dotnet run -- <port> <data.json>` serves SOAP and REST on 127.0.0.1.
using ObtaviaServer;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: ObtaviaServer <port> <data.json>");
    return 2;
}
using var server = new StubServer(port, args[1]);
server.Start();
Console.WriteLine($"Obtavia stand-in listening on http://127.0.0.1:{port} with {args[1]}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
