/*
 * Drives the page's HTTP upload callbacks against a local HttpListener, in the core's order. A
 * request is opened for a path on a base address, then a body file is sent with host, user agent
 * and multipart boundary. The response is retrieved into a file and into memory, and the request
 * is closed. Errors arrive as text in the shared buffer. GetTempFileName creates the body and
 * response files empty for each test, and Dispose deletes both.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static Teltetec.MainPage;

namespace Teltetec.Tests
{
    public class HttpTests : IDisposable
    {
        private readonly string body = Path.GetTempFileName();
        private readonly string response = Path.GetTempFileName();
        private readonly IntPtr errbuf = Core.Buf();

        public void Dispose()
        {
            File.Delete(body);
            File.Delete(response);
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port. The probe is stopped at once, so the
        /// test's server can take the port or it can be left empty.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private IntPtr Open(int port)
        {
            IntPtr request = IntPtr.Zero;
            Core.Callback<HttpOpenRequestDelegate>()(ref request, Core.Str("upload"), Core.Str("http://127.0.0.1:" + port),
                                                     errbuf, Core.BufSize);
            Assert.Equal("", Core.Text(errbuf));
            return request;
        }

        private void Send(IntPtr request, int port)
        {
            Core.Callback<HttpSendRequestDelegate>()(request, Core.Str(body), Core.Str("127.0.0.1:" + port),
                                                     Core.Str("Teltetec"), Core.Str("frontier"), errbuf, Core.BufSize);
        }

        [Fact]
        public async Task PostsAFileAndRetrievesTheResponse()
        {
            int port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // GetContext blocks, so the server runs on the thread pool and answers a single
            // request. It echoes the body after "got " and returns the method, path, content type
            // and user agent for the test to check.
            Task<string> served = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string received;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    received = reader.ReadToEnd();
                }

                byte[] answer = Encoding.UTF8.GetBytes("got " + received);
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                return context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " +
                       context.Request.ContentType + " " + context.Request.UserAgent;
            });
            File.WriteAllText(body, "--frontier--");

            IntPtr request = Open(port);
            Send(request, port);
            Assert.Equal("", Core.Text(errbuf));
            IntPtr native = IntPtr.Zero;
            IntPtr size = Marshal.AllocHGlobal(4);
            Core.Callback<HttpRetrieveResponseDelegate>()(request, Core.Str(response), ref native, size,
                                                          errbuf, Core.BufSize);
            Core.Callback<HttpCloseRequestDelegate>()(request);

            Assert.Equal("", Core.Text(errbuf));
            // The body file arrives unchanged as the request body, sent as a POST to /upload with
            // the boundary in the content type. The wait is capped at 10 seconds, so a request
            // that never arrives fails the test instead of hanging it.
            Assert.Equal("POST /upload multipart/form-data; boundary=frontier Teltetec", await served.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("got --frontier--", File.ReadAllText(response));
            // The size slot holds the byte count of the response: 4 for "got " plus 12 for
            // "--frontier--", 16 in all.
            Assert.Equal(16, Marshal.ReadInt32(size));
            Assert.Equal("got --frontier--", Marshal.PtrToStringAnsi(native));
        }

        [Fact]
        public void RequestingWhereNothingListensReportsTheError()
        {
            // Nothing is started on this port, so no server answers. By the time the response is
            // asked for, the error text names WebException and no response pointer is given.
            int port = FreePort();
            File.WriteAllText(body, "--frontier--");
            IntPtr request = Open(port);
            Send(request, port);
            IntPtr native = IntPtr.Zero;
            Core.Callback<HttpRetrieveResponseDelegate>()(request, Core.Str(response), ref native, Marshal.AllocHGlobal(4),
                                                          errbuf, Core.BufSize);
            Core.Callback<HttpCloseRequestDelegate>()(request);
            Assert.Contains("WebException", Core.Text(errbuf));
            Assert.Equal(IntPtr.Zero, native);
        }
    }
}
