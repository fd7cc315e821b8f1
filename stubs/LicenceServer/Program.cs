// Stand-in for the suite's licence server, for this machine only. It holds no accounts and issues no
// licences: every request, whatever its path or body, is answered with a refusal. The suite is pointed
// at it with LANDSCAPESUITE_LICENCE_API=http://127.0.0.1:<port>.
using System;
using System.Net;
using System.Text;

static class LicenceServer
{
    static void Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : "8765";
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("licence server stand-in on http://127.0.0.1:" + port + " (refuses every request)");
        while (http.IsListening)
        {
            var ctx = http.GetContext();
            byte[] body = Encoding.UTF8.GetBytes(
                "{\"code\":\"refused\",\"message\":\"This licence server grants no licence.\"}");
            ctx.Response.StatusCode = 403;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
