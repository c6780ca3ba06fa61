/*
 * Serves canned HTTP replies to tests on a loopback port. The constructor finds a free port,
 * starts an HttpListener there and runs Serve on a background task. Serve records each request's
 * raw URL, then either aborts the connection while Down is set or writes the reply stored for that
 * exact URL. Xml parses text as a fragment with whitespace ignored. Dispose closes the listener,
 * which ends the Serve loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Crestron.SimplSharp.CrestronXml;
using Crestron.SimplSharp.CrestronXmlLinq;

namespace BluOs.Tests
{
    /// <summary>
    /// A player on 127.0.0.1 at a free port that answers each path and query with the reply a test
    /// set (`<ok/>` where none is set) and records every request it gets; while Down, it drops
    /// each connection unanswered.
    /// </summary>
    public sealed class FakePlayer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Keys are raw URLs, path plus query exactly as sent, so "/Browse" and
        /// "/Browse?key=Lib%3A" are separate entries.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> Replies = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly string Address;
        public volatile bool Down;

        public FakePlayer()
        {
            // Binding to port 0 lets the OS pick a free port. The socket is stopped once its port
            // is read, so HttpListener can bind the same port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            _listener.Prefixes.Add(Address + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener in Dispose makes this call throw, and the catch ends
                    // the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // The URL is recorded before the Down check, so requests that are dropped while
                // down still show up in Requests.
                Requests.Enqueue(context.Request.RawUrl);
                if (Down)
                {
                    context.Response.Abort();
                    continue;
                }
                string reply;
                // A path with no reply set gets "<ok/>", so tests only set replies that the device
                // must parse.
                var body = Encoding.UTF8.GetBytes(Replies.TryGetValue(context.Request.RawUrl, out reply) ? reply : "<ok/>");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Loads text as HttpComm does.
        /// </summary>
        public static XElement Xml(string text)
        {
            var settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreWhitespace = true;
            return XElement.Load(new XmlReader(text, settings));
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
