/*
 * Round-trips a full HiveSync message through the binary codec and checks the decoded fields. It
 * also feeds the decoder malformed input, maps content types to code pages, and cuts a file into
 * items and rebuilds it. Sample builds the message and Write encodes it with the shared codec.
 * AssertSame is the one check used for both the byte-array and the stream decoding paths.
 */
using System;
using System.Collections;
using System.IO;
using Nexus.Core;
using Nexus.Core.Security;
using Nexus.Protocol;
using Nexus.Protocol.HiveSync;
using Nexus.Protocol.HiveSync.Codecs;
using Nexus.Protocol.HiveSync.Codecs.Binary;
using Xunit;

namespace Nexus.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Shared by every test. 65001 is the code page the content-type test maps utf-8 to, so
        /// non-ASCII text such as the password survives encoding.
        /// </summary>
        static readonly BinaryCodec Codec = new BinaryCodec(65001);

        /// <summary>
        /// Encodes into a fresh memory stream and returns its whole contents, giving the byte input
        /// that both decode paths start from.
        /// </summary>
        static byte[] Write(Message m)
        {
            var ms = new MemoryStream();
            Codec.WriteMessageToStream(m, ms);
            return ms.ToArray();
        }

        static Message Sample()
        {
            // The password holds a non-ASCII character, so a code page mismatch between writer and
            // reader would fail the password check in AssertSame.
            var header = new SyncHeader(new ProtocolVersion("3.1"), "S1", 7, "hermes.apk", "3.2", "/nexus/S1", 2048000,
                new Credential(new BasicAuthentication(65001), new User("demo", "pässword")), "Android", "1.0", "D1", "Model", "SN");
            // SyncMode combines two flags, so decoding must keep both bits, not just one enum
            // value.
            var meta = new Meta { Name = "Customers", Type = "table", SyncMode = SyncType.SYNC_ALL | SyncType.FILE_TRANSFER, Offset = 0, Length = 3,
                Last = new DateTime(2026, 1, 2, 3, 4, 5), Next = new DateTime(2026, 1, 3, 3, 4, 5) };
            // Byte 250 lies above the ASCII range. This raw payload must come back byte for byte,
            // not re-encoded as text.
            var row = new Item(new Meta { LUID = 5, GUID = 9, Action = ReqClientAction.UPDATE }, new Data(new byte[] { 1, 2, 250 }));
            // One command of each kind. This includes an InstallCommand with null meta, a Results
            // item with null meta, and a Data built from a string.
            var commands = new AbstractCommand[] {
                new AlertCommand(1, AlertCode.DB_READY_TO_SYNC),
                new SyncCommand(2, meta),
                new PutCommand(3, new Meta { Name = "Orders" }, new ArrayList { row, new Item(new Meta { Name = "x" }, new Data("text")) }, false),
                new ResultsCommand(4, new Meta { Name = "__Nexus_Tables" }, new ArrayList { new Item(null, new Data("Customers")) }, true),
                new StatusCommand(5, StatusCode.ITEM_ADDED, "stored"),
                new InstallCommand(6, null),
            };
            // The true flag marks the body as final, which AssertSame checks.
            return new Message(header, new SyncBody(commands, true));
        }

        /// <summary>
        /// Compares a decoded message with the values set in Sample. Commands are cast by position,
        /// so their order must survive encoding.
        /// </summary>
        static void AssertSame(Message m)
        {
            Assert.Equal("3.1", m.Header.ProtoVersion.Value);
            Assert.Equal("S1", m.Header.SyncSessionID);
            Assert.Equal(7, m.Header.MessageID);
            Assert.Equal("hermes.apk", m.Header.AppName);
            Assert.Equal("/nexus/S1", m.Header.SessionURI);
            Assert.Equal("demo", m.Header.Cred.getUser().Name);
            Assert.Equal("pässword", m.Header.Cred.getUser().Password);
            Assert.True(m.Body.Final);
            var c = m.Body.Commands;
            Assert.Equal(6, c.Length);
            Assert.Equal(AlertCode.DB_READY_TO_SYNC, ((AlertCommand)c[0]).AlertCode);
            var sync = (SyncCommand)c[1];
            Assert.Equal(2, sync.CmdID);
            Assert.Equal(SyncType.SYNC_ALL | SyncType.FILE_TRANSFER, sync.Meta.SyncMode);
            Assert.Equal("Customers", sync.Meta.Name);
            Assert.Equal(3, sync.Meta.Length);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), sync.Meta.Last);
            var put = (PutCommand)c[2];
            Assert.Equal(5, put.Items[0].Meta.LUID);
            Assert.Equal(9, put.Items[0].Meta.GUID);
            Assert.Equal(ReqClientAction.UPDATE, put.Items[0].Meta.Action);
            Assert.Equal(new byte[] { 1, 2, 250 }, put.Items[0].Data.Value);
            // A Data built from a string decodes to bytes, so it is turned back into text with the
            // same code page.
            Assert.Equal("text", StringUtils.ASCIIArrayToString(65001, put.Items[1].Data.Value));
            var results = (ResultsCommand)c[3];
            Assert.Equal(4, results.CmdID);
            Assert.True(results.HasMoreData);
            Assert.Equal("__Nexus_Tables", results.Meta.Name);
            var status = (StatusCommand)c[4];
            Assert.Equal(5, status.CmdID);
            Assert.Equal(StatusCode.ITEM_ADDED, status.Status);
            Assert.Equal("stored", status.Description);
            Assert.Null(((InstallCommand)c[5]).Meta);
        }

        [Fact]
        public void WholeMessageReadsBackFromBytesAndStream()
        {
            byte[] bytes = Write(Sample());
            // Both decode entry points must yield the same message from one encoding.
            AssertSame((Message)Codec.DecodeMessage(bytes));
            AssertSame((Message)Codec.ReadMessageFromStream(new MemoryStream(bytes)));
            // Reading the same bytes as a plain element tree gives a root element with no parent.
            Assert.Null(new DOMOperationImpl(65001).toElement(bytes, "HiveSync").Parent);
        }

        [Fact]
        public void CodecRefusesBrokenMessages()
        {
            // a tag code with no name
            Assert.Throws<DOMException>(() => Codec.DecodeMessage(new byte[] { 0x01, 0x2C, 0x81 }));
            // an element closed by another tag's end
            Assert.Throws<DOMException>(() => Codec.DecodeMessage(new byte[] { 0x01, 0x02, 0x83, 0x81 }));
            // a header without its required SessionID
            var ms = new MemoryStream();
            // Header and body are written as named values with null content. The header then lacks
            // its SessionID, and decoding fails with a DOM error.
            var helper = new DOMOperationImpl(65001);
            helper.toStream("HiveSync", new object[] {
                new NamedValue("Header", (string)null), new NamedValue("Body", (string)null) }, ms);
            Assert.Throws<DOMException>(() => Codec.DecodeMessage(ms.ToArray()));
            // a body holding no command
            ms = new MemoryStream();
            // Reuses the valid sample header, so only the empty body can cause the failure. It is
            // a RepresentationException, not the DOM errors above.
            helper.toStream("HiveSync", new object[] { Sample().Header, new NamedValue("Body", (string)null) }, ms);
            Assert.Throws<Nexus.Protocol.HiveSync.Error.RepresentationException>(() => Codec.DecodeMessage(ms.ToArray()));
        }

        [Fact]
        public void CodePageComesFromTheContentType()
        {
            // With no charset parameter the code page falls back to 65001. An unknown charset name
            // raises a ProtocolException or a subclass.
            Assert.Equal(65001, MessagePackager.GetCodePageFromContentType("application/vnd.hivesync.bin"));
            Assert.Equal(1250, MessagePackager.GetCodePageFromContentType("application/vnd.hivesync.bin; charset=iso-8859-2"));
            Assert.Equal(65001, MessagePackager.GetCodePageFromContentType("application/vnd.hivesync.bin; charset=utf-8"));
            Assert.ThrowsAny<ProtocolException>(() => MessagePackager.GetCodePageFromContentType("application/vnd.hivesync.bin; charset=klingon"));
            Assert.Equal("ITEM ADDED", StatusCode.getStatusDescription(StatusCode.ITEM_ADDED));
            // Not every status code has a description; for SYNC_COMPLETE the lookup yields null.
            Assert.Null(StatusCode.getStatusDescription(StatusCode.SYNC_COMPLETE));
        }

        [Fact]
        public void FileTransferSlicesAndRebuildsAFile()
        {
            string source = Path.GetTempFileName();
            var content = new byte[50000];
            // A fixed seed keeps the content the same on every run.
            new Random(1).NextBytes(content);
            File.WriteAllBytes(source, content);
            var down = FileTransferInfo.CreateForDownload(source);
            // The download side turns the file into items. For 50000 bytes the test expects three
            // of them.
            ArrayList slices = down.ToItemArray();
            down.Close();
            Assert.Equal(3, slices.Count);
            var up = FileTransferInfo.CreateForUpload();
            // The upload side rebuilds the content from the items in its own file. It is closed
            // before MoveTo puts that file at the target path.
            up.FromItemArray((Item[])slices.ToArray(typeof(Item)));
            up.Close();
            string target = source + ".copy";
            up.MoveTo(target);
            Assert.Equal(content, File.ReadAllBytes(target));
        }
    }
}
