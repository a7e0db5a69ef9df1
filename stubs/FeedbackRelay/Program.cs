// Stand-in for the feedback relay that FeedbackClient.DefaultUrl names, which can't be had here.
// Listens on the prefix given as the first argument (default http://127.0.0.1:5077/); a POST to
// /feedback is answered 204 and its JSON body printed as one line; anything else is answered 404.
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5077/");
listener.Start();
Console.Error.WriteLine("Feedback relay stand-in listening on " + listener.Prefixes.First());
while (true)
{
    var ctx = listener.GetContext();
    if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url?.AbsolutePath == "/feedback")
    {
        using var reader = new StreamReader(ctx.Request.InputStream);
        Console.WriteLine(reader.ReadToEnd().ReplaceLineEndings(" "));
        ctx.Response.StatusCode = 204;
    }
    else ctx.Response.StatusCode = 404;
    ctx.Response.Close();
}
