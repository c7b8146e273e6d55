/*
 * Stand-in for the game's update server, which is not part of the project: serves the files of one
 * folder over HTTP on 127.0.0.1, so that manifest.json (an UpdateInfo as JSON) and the build zip it
 * names can be fetched by the game with ZALTANIA_UPDATE_URL=http://127.0.0.1:PORT/ .
 * Start: dotnet run --project stubs/UpdateServer -- FOLDER [PORT]   (PORT defaults to 8787)
 * The folder is read on every request, so its files may be changed while the server runs.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

public static class UpdateServer
{
    public static void Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: UpdateServer FOLDER [PORT]"); Environment.Exit(2); }
        int port = args.Length > 1 ? int.Parse(args[1]) : 8787;
        Start(args[0], port);
        Console.WriteLine($"Update server: serving {Path.GetFullPath(args[0])} on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Starts serving folder on the port and returns the running listener.</summary>
    public static HttpListener Start(string folder, int port)
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        new Thread(() =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); } catch (Exception) { return; }
                // Only plain file names: nothing outside the folder is served.
                string path = Path.Combine(folder, Path.GetFileName(ctx.Request.Url.AbsolutePath));
                try
                {
                    if (!File.Exists(path)) { ctx.Response.StatusCode = 404; continue; }
                    byte[] body = File.ReadAllBytes(path);
                    ctx.Response.ContentType = path.EndsWith(".json") ? "application/json" : "application/octet-stream";
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body);
                }
                catch (Exception) { }
                finally { ctx.Response.Close(); }
            }
        }) { IsBackground = true }.Start();
        return http;
    }
}
