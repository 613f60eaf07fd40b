/*
 * Stand-in SharePoint server, for running the scanner where no SharePoint can be had:
 *   SharePointServer <folder> <url prefix>     e.g. SharePointServer stubs/site http://127.0.0.1:8080/
 * A GET answers the bytes of the file at the URL's (decoded) path under the folder, else 404.
 * Each web is a folder holding web.xml (read by the client stand-in in stubs/Microsoft.SharePoint.Client).
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SharePointServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Serving {0} at {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string folder, string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() => Serve(listener, Path.GetFullPath(folder))) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener, string folder)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                var path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
