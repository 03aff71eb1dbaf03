using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Nexus.Client;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs.Binary;
using Xunit;

namespace Nexus.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Counts what the transport reports through the client application.
        /// </summary>
        class Counter : RealProxy
        {
            public long Sent, Recvd;
            public Counter() : base(typeof(INexusClientApplication)) { }
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.MethodName == "BytesSent") Sent += (long)call.Args[0];
                if (call.MethodName == "BytesRecvd") Recvd += (long)call.Args[0];
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
            public INexusClientApplication App { get { return (INexusClientApplication)GetTransparentProxy(); } }
        }

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static Message Alert(short id)
        {
            var header = new SyncHeader(new ProtocolVersion("3.1"), "", 1, "", "", null, 0, null, "Android", "1.0", "D", "M", "S");
            return new Message(header, new SyncBody(new AbstractCommand[] { new AlertCommand(id, AlertCode.DB_READY_TO_SYNC) }, false));
        }

        /// <summary>
        /// Answers each request with a Status 301 to its first command, gzipped when the request was,
        /// and tells what cookie it got.
        /// </summary>
        static Thread Serve(HttpListener listener, int requests, string[] cookies)
        {
            var t = new Thread(() =>
            {
                var codec = new BinaryCodec(65001);
                for (int i = 0; i < requests; i++)
                {
                    var ctx = listener.GetContext();
                    cookies[i] = ctx.Request.Headers["Cookie"];
                    bool gz = ctx.Request.Headers["Content-Encoding"] == "gzip";
                    Stream body = gz ? new GZipStream(ctx.Request.InputStream, CompressionMode.Decompress) : ctx.Request.InputStream;
                    var ms = new MemoryStream();
                    body.CopyTo(ms);
                    var request = (Message)codec.DecodeMessage(ms.ToArray());
                    var header = new SyncHeader(new ProtocolVersion("3.1"), "S", 1, null, null, "/s", 0, null, null, "srv", null, null, null);
                    var answer = new Message(header, new SyncBody(new AbstractCommand[] { new StatusCommand(request.Body.Commands[0].CmdID, 301, null) }, false));
                    ctx.Response.Headers["Set-Cookie"] = "NexusSession=abc; path=/";
                    if (gz) ctx.Response.Headers["Content-Encoding"] = "gzip";
                    Stream output = gz ? new GZipStream(ctx.Response.OutputStream, CompressionMode.Compress) : ctx.Response.OutputStream;
                    codec.WriteMessageToStream(answer, output);
                    output.Close();
                }
            });
            t.Start();
            return t;
        }

        [Fact]
        public void CommandListFindsAndDeletesByCommandId()
        {
            var list = new CommandList(false);
            Assert.True(list.IsEmpty());
            var a = new AlertCommand(1, AlertCode.DB_READY_TO_SYNC);
            var b = new GetCommand(2, new Meta(), null);
            list.Add(a);
            list.Add(b);
            Assert.Same(b, list.LocateById(2));
            Assert.Null(list.LocateById(3));
            list.Delete(a);
            Assert.Equal(new AbstractCommand[] { b }, list.ToArray());
            var responses = new CommandList(true);
            responses.FromArray(new AbstractCommand[] { new StatusCommand(2, 200, null) });
            responses.FromArray(new AbstractCommand[] { new StatusCommand(5, 201, null) });
            Assert.Null(responses.LocateById(2));
            Assert.Equal(201, ((StatusCommand)responses.LocateById(5)).Status);
        }

        [Fact]
        public void TransportRoundTripsCompressedWithCookieAndCountsBytes()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var cookies = new string[2];
            var server = Serve(listener, 2, cookies);
            var counter = new Counter();
            var transport = new HTTPTransport(counter.App, "http://127.0.0.1:" + port + "/", 0, 0);
            string cookie = "";
            int code;
            foreach (bool compression in new[] { true, false })
            {
                var answer = transport.DoRequest(new BinaryCodec(65001), Alert(4), "application/vnd.hivesync.bin", compression, false, "u", ref cookie, out code);
                Assert.Equal(200, code);
                Assert.Equal(4, answer.Body.Commands[0].CmdID);
                Assert.Equal(301, ((StatusCommand)answer.Body.Commands[0]).Status);
            }
            server.Join();
            listener.Stop();
            Assert.Null(cookies[0]);
            Assert.Equal("NexusSession=abc", cookies[1]);
            Assert.True(counter.Sent > 0 && counter.Recvd > 0);
        }

        [Fact]
        public void TransportRetriesThenGivesCodeZeroWhenNothingAnswers()
        {
            int port = FreePort();
            var url = "http://127.0.0.1:" + port + "/";
            var counter = new Counter();
            string cookie = "";
            int code;
            Assert.Null(new HTTPTransport(counter.App, url, 1, 0).DoRequest(new BinaryCodec(65001), Alert(1), "application/vnd.hivesync.bin", false, false, "u", ref cookie, out code));
            Assert.Equal(0, code);

            // refused first, answered on the retry a second later
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            var late = new Thread(() => { Thread.Sleep(300); listener.Start(); Serve(listener, 1, new string[1]).Join(); });
            late.Start();
            var answer = new HTTPTransport(counter.App, url, 1, 1).DoRequest(new BinaryCodec(65001), Alert(1), "application/vnd.hivesync.bin", false, false, "u", ref cookie, out code);
            late.Join();
            listener.Stop();
            Assert.Equal(200, code);
            Assert.NotNull(answer);
        }
    }
}
