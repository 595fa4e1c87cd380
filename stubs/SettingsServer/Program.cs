// Stand-in of the game's settings server: answers GET /get/game-meta?bundle_id=ID on
// 127.0.0.1:PORT with the file FOLDER/ID.xml, and 404 when there is none.
// Run: dotnet run --project stubs/SettingsServer -- FOLDER PORT
using System;
using System.IO;
using System.Net;
using System.Threading;

public static class SettingsServer
{
    public static void Main(string[] args)
    {
        Start(args[0], int.Parse(args[1]));
        Console.WriteLine("Settings server on http://127.0.0.1:" + args[1] + "/ serving " + Path.GetFullPath(args[0]));
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string folder, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string file = Path.Combine(folder, context.Request.QueryString["bundle_id"] + ".xml");
                if (context.Request.Url.AbsolutePath == "/get/game-meta" && File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    context.Response.ContentType = "text/xml";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }
}
