/*
 * Provides a throwaway HTTP server for tests. It binds a free loopback port and serves every
 * request from a thread-pool loop. Status and Body are read again on each request, so a test can
 * change the response between calls. Each request's query string is recorded in order, and Dispose
 * closes the listener, which ends the serving loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The code under test keeps its settings in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalraRel.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers every request with the status and body the test
    /// sets, and records the query strings it was asked for.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public TestServer()
        {
            // FreePort asks the OS for an unused port, so parallel runs and leftovers from earlier
            // runs don't collide.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        public int Status { get; set; } = 200;

        public string Body { get; set; } = "";

        public List<string> Queries { get; } = new List<string>();

        /// <summary>
        /// An address where nothing listens.
        /// </summary>
        public static string DeadUrl()
        {
            return "http://127.0.0.1:" + FreePort() + "/";
        }

        private static int FreePort()
        {
            // Port 0 makes the OS choose a free port, which is read back after Start.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once the listener is closed this throws, and Serve returns, ending the loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Requests are handled off the test thread, so additions are serialised.
                lock (Queries)
                {
                    Queries.Add(context.Request.Url.Query);
                }
                byte[] body = Encoding.UTF8.GetBytes(Body);
                context.Response.StatusCode = Status;
                context.Response.ContentLength64 = body.Length;
                // A HEAD reply keeps the Content-Length of the body but sends no bytes.
                if (context.Request.HttpMethod != "HEAD")
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
