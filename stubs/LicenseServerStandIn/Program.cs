// Stand-in for the ZalraVio licence server, which can't be had here: a small loopback HTTP server
// that answers every request with 403, so licence, transfer and package requests are all refused.
// Start it with the prefix to listen on, for example http://127.0.0.1:5071/.
using System.Net;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: LicenseServerStandIn http://127.0.0.1:PORT/");
    return 2;
}
using var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine($"Licence-server stand-in on {args[0]}: every request is refused with 403.");
while (true)
{
    var context = await listener.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> 403");
    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
    context.Response.Close();
}
