// Stand-in for the Obrivia admin application's status endpoint, which receives the updater's
// completed and failed notifications. Usage: StatusEndpoint <loopback URL, e.g. http://127.0.0.1:5080/status/>
// It answers each POST with 200 and prints one line: the request path and its JSON body.
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add(args[0].TrimEnd('/') + "/");
listener.Start();
Console.WriteLine($"Listening on {args[0]}");

while (true)
{
    var context = await listener.GetContextAsync();
    using var reader = new StreamReader(context.Request.InputStream);
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {await reader.ReadToEndAsync()}");
    context.Response.StatusCode = 200;
    context.Response.Close();
}
