// Stand-in for the update server updates.example, which can't be had here. It serves the files of a
// folder by request path: 200 with Content-Length, 404 when there is no such file. Requests may come
// direct or in proxy form (the program is pointed here with http_proxy). An optional limit in bytes per
// second makes a download last long enough to show its speed and time left, or to be closed midway.
// Usage: mono UpdateServer.exe <port> <folder> [bytesPerSecond]
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace UpdateServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            var folder = Path.GetFullPath(args[1]);
            var bytesPerSecond = args.Length > 2 ? int.Parse(args[2]) : 0;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Serving " + folder + " on port " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context, folder, bytesPerSecond));
            }
        }

        static void Serve(HttpListenerContext context, string folder, int bytesPerSecond)
        {
            var response = context.Response;
            try
            {
                // From the raw request, direct or in proxy form: Request.Url takes an escaped # for a fragment
                var requested = new Uri(new Uri("http://localhost/"), context.Request.RawUrl).AbsolutePath;
                Console.WriteLine(context.Request.HttpMethod + " " + requested);
                var path = Path.Combine(folder, Uri.UnescapeDataString(requested).TrimStart('/'));
                if (File.Exists(path))
                {
                    var data = File.ReadAllBytes(path);
                    response.ContentLength64 = data.Length;
                    // Ten chunks a second when limited, else all at once
                    var chunk = bytesPerSecond > 0 ? Math.Max(1, bytesPerSecond / 10) : Math.Max(1, data.Length);
                    for (var offset = 0; offset < data.Length; offset += chunk)
                    {
                        response.OutputStream.Write(data, offset, Math.Min(chunk, data.Length - offset));
                        if (bytesPerSecond > 0)
                            Thread.Sleep(100);
                    }
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
            catch (Exception ex)
            {
                // The client went away midway
                Console.WriteLine(ex.Message);
                response.Abort();
            }
        }
    }
}
