/*
 * Unit tests of the client side: the command list, the HTTP transport against a local
 * HttpListener, and whole ClientLogic syncs. Serve runs a server thread that decodes each binary
 * request and answers every command through a reply function. Converse starts that thread, runs
 * ClientLogic to completion with a Counter in place of the client application, then stops the
 * listener so the thread ends even if fewer requests came. Counter records the byte counts the
 * transport reports and the error handed to HandleError, and the tests assert on those.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Nexus.Client;
using Nexus.Protocol;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs.Binary;
using Xunit;

namespace Nexus.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// The client application as ClientLogic sees it: counts what the transport reports, keeps the
        /// properties that are set and the error that is handed over.
        /// </summary>
        class Counter : RealProxy
        {
            /// <summary>
            /// Running totals of the counts passed to BytesSent and BytesRecvd; they stay 0 if the
            /// transport reports nothing.
            /// </summary>
            public long Sent, Recvd;
            public Exception Error;
            /// <summary>
            /// Backs every property of the interface. A set_ call stores the value under the name
            /// after the prefix, and a get_ call reads it back. The constructor seeds
            /// ApplicationFolder, as null when no folder is given.
            /// </summary>
            readonly Hashtable _properties = new Hashtable();
            public Counter(string folder = null) : base(typeof(INexusClientApplication)) { _properties["ApplicationFolder"] = folder; }
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var returns = ((MethodInfo)call.MethodBase).ReturnType;
                if (call.MethodName == "BytesSent") Sent += (long)call.Args[0];
                if (call.MethodName == "BytesRecvd") Recvd += (long)call.Args[0];
                if (call.MethodName == "HandleError") Error = (Exception)call.Args[0];
                if (call.MethodName.StartsWith("set_")) _properties[call.MethodName.Substring(4)] = call.Args[0];
                object result = call.MethodName.StartsWith("get_") ? _properties[call.MethodName.Substring(4)] : null;
                // A string getter that was never set, or was set to null, returns "" rather than
                // null.
                if (result == null && returns == typeof(string)) result = "";
                // Value-typed returns get their default value, such as 0 or false, so no numeric
                // or bool call gets null back. Void calls and reference types other than string
                // get null.
                if (result == null && returns.IsValueType && returns != typeof(void)) result = Activator.CreateInstance(returns);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            public INexusClientApplication App { get { return (INexusClientApplication)GetTransparentProxy(); } }
        }

        /// <summary>
        /// Binds to port 0 on loopback so the OS assigns a free port, reads that port and releases
        /// it for the caller. The tests also use it for a port on which nothing listens.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A request holding one Alert whose command ID is id, so the answer can be matched to it
        /// by CmdID.
        /// </summary>
        static Message Alert(short id)
        {
            var header = new SyncHeader(new ProtocolVersion("3.1"), "", 1, "", "", null, 0, null, "Android", "1.0", "D", "M", "S");
            return new Message(header, new SyncBody(new AbstractCommand[] { new AlertCommand(id, AlertCode.DB_READY_TO_SYNC) }, false));
        }

        /// <summary>
        /// Answers each command of a request with what reply gives (a Status 301 when none), gzipped
        /// when the request was, and tells what cookie it got; it stops early when the listener does.
        /// </summary>
        static Thread Serve(HttpListener listener, int requests, string[] cookies, Func<AbstractCommand, AbstractCommand> reply = null)
        {
            var t = new Thread(() =>
            {
                var codec = new BinaryCodec(65001);
                for (int i = 0; i < requests; i++)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) when (!listener.IsListening) { return; }
                    // cookies[i] is null when the i-th request carried no Cookie header.
                    cookies[i] = ctx.Request.Headers["Cookie"];
                    bool gz = ctx.Request.Headers["Content-Encoding"] == "gzip";
                    Stream body = gz ? new GZipStream(ctx.Request.InputStream, CompressionMode.Decompress) : ctx.Request.InputStream;
                    var ms = new MemoryStream();
                    body.CopyTo(ms);
                    var request = (Message)codec.DecodeMessage(ms.ToArray());
                    var header = new SyncHeader(new ProtocolVersion("3.1"), "S", 1, null, null, "/s", 0, null, null, "srv", null, null, null);
                    // One answer per command, in the same order. Without reply, each command gets
                    // Status 301 with its own CmdID.
                    var answer = new Message(header, new SyncBody(Array.ConvertAll(request.Body.Commands, c => reply != null ? reply(c) : new StatusCommand(c.CmdID, 301, null)), false));
                    ctx.Response.Headers["Set-Cookie"] = "NexusSession=abc; path=/";
                    if (gz) ctx.Response.Headers["Content-Encoding"] = "gzip";
                    Stream output = gz ? new GZipStream(ctx.Response.OutputStream, CompressionMode.Compress) : ctx.Response.OutputStream;
                    codec.WriteMessageToStream(answer, output);
                    // Closing the gzip stream writes its trailer and closes the response stream
                    // beneath it, which ends the response the client is reading.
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
            // A second FromArray replaces the first load rather than adding to it, so ID 2 is gone
            // afterwards.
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
            // One cookie slot per request; Serve is told to take exactly two.
            var cookies = new string[2];
            var server = Serve(listener, 2, cookies);
            var counter = new Counter();
            var transport = new HTTPTransport(counter.App, "http://127.0.0.1:" + port + "/", 0, 0);
            string cookie = "";
            int code;
            // The same transport sends the first request gzipped and the second plain, so the
            // second must carry the cookie from the first answer.
            foreach (bool compression in new[] { true, false })
            {
                var answer = transport.DoRequest(new BinaryCodec(65001), Alert(4), "application/vnd.hivesync.bin", compression, false, "u", ref cookie, out code);
                Assert.Equal(200, code);
                Assert.Equal(4, answer.Body.Commands[0].CmdID);
                Assert.Equal(301, ((StatusCommand)answer.Body.Commands[0]).Status);
            }
            server.Join();
            listener.Stop();
            // The first request had no cookie to send. The second sends the session value without
            // the path attribute of Set-Cookie.
            Assert.Null(cookies[0]);
            Assert.Equal("NexusSession=abc", cookies[1]);
            // Both directions were reported to the application through BytesSent and BytesRecvd.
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
            // Nothing listens on the port, so the request fails outright: the answer is null and
            // the code is 0.
            Assert.Null(new HTTPTransport(counter.App, url, 1, 0).DoRequest(new BinaryCodec(65001), Alert(1), "application/vnd.hivesync.bin", false, false, "u", ref cookie, out code));
            Assert.Equal(0, code);

            // refused first, answered on the retry a second later
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            // The listener starts 300 ms after this thread does, so the first attempt of the
            // request below is refused and only a later attempt is served. Serve expects just that
            // one request.
            var late = new Thread(() => { Thread.Sleep(300); listener.Start(); Serve(listener, 1, new string[1]).Join(); });
            late.Start();
            var answer = new HTTPTransport(counter.App, url, 1, 1).DoRequest(new BinaryCodec(65001), Alert(1), "application/vnd.hivesync.bin", false, false, "u", ref cookie, out code);
            // Joining the late thread waits until Serve has answered, before the listener is
            // stopped.
            late.Join();
            listener.Stop();
            Assert.Equal(200, code);
            Assert.NotNull(answer);
        }

        /// <summary>
        /// A sync of ClientLogic on an application folder against a server that answers with reply.
        /// </summary>
        static Counter Converse(string folder, int requests, Func<AbstractCommand, AbstractCommand> reply)
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var server = Serve(listener, requests, new string[requests], reply);
            var app = new Counter(folder);
            // Run returns when the sync is over, whether it worked or not; these tests read
            // failures from Counter.Error.
            new ClientLogic(app.App).Run(url);
            // Stop must come before Join. If the client sent fewer requests than expected, the
            // server thread is still blocked in GetContext, and only the stop lets it return.
            listener.Stop();
            server.Join();
            return app;
        }

        static Item Named(string name, object value)
        {
            return new Item(new Meta { Name = name }, new Data(value));
        }

        static string NewFolder()
        {
            // A unique temp directory with an app folder inside, so a name that climbs one level
            // with ../ still lands inside this test's own directory.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "app")).FullName;
        }

        [Fact]
        public void InstallFileHoldsEveryResultsOfTheServer()
        {
            string folder = NewFolder();
            int alerts = 0, installs = 0;
            // The first Alert gets 301 and later ones 300. The Install answer comes in two Results
            // whose Data chunks, {1,2} and then {3}, must end up joined in the file. installs++
            // runs before installs == 1 is read, so the last argument is true for the first part
            // and false for the second. Every other command is treated as a Get and gets empty
            // Results named after its Meta.Type.
            var app = Converse(folder, 5, c =>
                c is AlertCommand ? new StatusCommand(c.CmdID, alerts++ == 0 ? 301 : 300, null)
                : c is InstallCommand ? new ResultsCommand(c.CmdID, new Meta { Name = "hermes.apk" }, installs++ == 0
                    ? new ArrayList { Named("AppName", "hermes.apk"), Named("AppVer", "3.2"), Named("Data", new byte[] { 1, 2 }) }
                    : new ArrayList { Named("Data", new byte[] { 3 }) }, installs == 1)
                : (AbstractCommand)new ResultsCommand(c.CmdID, new Meta { Name = ((GetCommand)c).Meta.Type }, new ArrayList(), false));
            Assert.Null(app.Error);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "hermes.apk")));
        }

        [Fact]
        public void DownloadedFilesStayInTheApplicationFolder()
        {
            string folder = NewFolder(), file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 7 });
            int alerts = 0;
            // Alerts get 303, then 305, then 300. alerts++ == 0 is true only on the first call,
            // and after the second increment alerts == 2 selects 305. A Sync seen while alerts is
            // 1 gets empty Results; later ones get two names, one of which climbs out of the
            // folder. Any other command gets the transfer details of the one-byte temp file.
            var app = Converse(folder, 6, c =>
            {
                if (c is AlertCommand)
                    return new StatusCommand(c.CmdID, alerts++ == 0 ? 303 : alerts == 2 ? 305 : 300, null);
                if (c is SyncCommand)
                    return new ResultsCommand(c.CmdID, null, alerts == 1 ? new ArrayList() : new ArrayList { Named("x", "inside.bin"), Named("x", "../outside.bin") }, false);
                using (var fti = FileTransferInfo.CreateForDownload(file))
                    return new ResultsCommand(c.CmdID, null, fti.ToItemArray(), false);
            });
            Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(folder, "inside.bin")));
            // Path.Combine keeps the ../, so this checks the directory above the app folder. The
            // escaping name must produce an error instead of a write.
            Assert.False(File.Exists(Path.Combine(folder, "../outside.bin")));
            Assert.Contains("Invalid file name ../outside.bin", app.Error.Message);
        }
    }
}
