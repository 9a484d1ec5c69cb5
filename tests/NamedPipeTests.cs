/*
 * Checks the enhanced named-pipe streams by connecting a NamedPipeServerStreamEnh and a
 * NamedPipeClientStreamEnh on a new random pipe name in each test, so tests never share a name. A
 * connected pair is made by creating the server, then the client, then calling WaitForConnection
 * with a timeout in milliseconds before any read or write. ReadText and WriteText move ASCII text
 * through the PipeStreamEnh type both ends share, so results compare as strings. The cases cover
 * connection waits, message and byte modes, timeouts and argument checks, disconnecting,
 * disposing, and a read left waiting on another thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using CmnGeneral;
using WCF_NamedPipeEnhLib;
using Xunit;

namespace Tests
{
    public class NamedPipeTests
    {
        /// <summary>
        /// The GUID's 32-digit "N" form makes every pipe name unique, so tests that run in parallel
        /// never meet on one pipe.
        /// </summary>
        static string NewName()
        {
            return "test-" + Guid.NewGuid().ToString("N");
        }

        static string ReadText(PipeStreamEnh stream, int count)
        {
            var buffer = new byte[count];
            // Read may return fewer bytes than count, and only that many are decoded; a read of 0
            // bytes at end of stream therefore gives "", which the disconnect and dispose tests
            // compare against.
            return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, count));
        }

        static void WriteText(PipeStreamEnh stream, string text)
        {
            // The byte count is text.Length, which matches the array because ASCII encodes each
            // character as one byte.
            stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
        }

        [Fact]
        public void ServerWaitsForAClient()
        {
            string name = NewName();
            // Passing true gives the message behavior checked in MessagesGoBothWaysWhole; the
            // one-argument form in BytesFlowAsAStream gives a plain byte stream.
            var server = new NamedPipeServerStreamEnh(name, true);
            var watch = Stopwatch.StartNew();
            // With no client, the wait returns false once its 300 ms run out; the 250 to 5000 ms
            // range allows for timer and scheduler slack.
            Assert.False(server.WaitForConnection(300));
            Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);

            var client = new NamedPipeClientStreamEnh(name, true);
            Assert.True(server.WaitForConnection(5000));
            // Both ends live in this test process, so the client's executable path is this
            // process's own main module.
            Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, server.GetClientProcessPath());

            // A wait that the stream's Dispose ends on another thread connected nobody.
            var closing = new NamedPipeServerStreamEnh(NewName(), true);
            // LongRunning gives the blocking wait its own thread, and the 300 ms sleep makes it
            // likely the wait is already under way when Dispose runs.
            var wait = Task.Factory.StartNew(() => closing.WaitForConnection(10000), TaskCreationOptions.LongRunning);
            Thread.Sleep(300);
            closing.Dispose();
            Assert.False(wait.Result);
        }

        [Fact]
        public void MessagesGoBothWaysWhole()
        {
            string name = NewName();
            var server = new NamedPipeServerStreamEnh(name, true);
            var client = new NamedPipeClientStreamEnh(name, true);
            Assert.True(server.WaitForConnection(5000));

            WriteText(client, "first");
            WriteText(client, "second!");
            // The two writes stay two messages of 5 and 7 bytes instead of joining into 12, and
            // the pending size reports only the first.
            Assert.Equal(5, server.GetPendingMessageSize());
            // Room for 100 bytes still returns just the 5 bytes of the first message, so message
            // bounds hold on reading.
            Assert.Equal("first", ReadText(server, 100));
            Assert.Equal(7, server.GetPendingMessageSize());
            // A shorter read takes the message's first part, and the rest stays for the next read.
            Assert.Equal("sec", ReadText(server, 3));
            Assert.Equal(4, server.GetPendingMessageSize());
            Assert.Equal("ond!", ReadText(server, 100));

            WriteText(server, "reply");
            Assert.Equal("reply", ReadText(client, 100));
            // Once the only message is read, nothing is pending and the size is 0.
            Assert.Equal(0, client.GetPendingMessageSize());
        }

        [Fact]
        public void BytesFlowAsAStream()
        {
            string name = NewName();
            var server = new NamedPipeServerStreamEnh(name);
            var client = new NamedPipeClientStreamEnh(name);
            Assert.True(server.WaitForConnection(5000));
            WriteText(server, "abc");
            WriteText(server, "def");
            var received = new StringBuilder();
            // In byte mode the two writes may come in one read or several, so the loop gathers
            // until all 6 bytes are in.
            while (received.Length < 6)
                received.Append(ReadText(client, 100));
            Assert.Equal("abcdef", received.ToString());
            WriteText(client, "xyz");
            Assert.Equal("xyz", ReadText(server, 3));
            Assert.Equal(0, server.GetPendingMessageSize());
            // A second client on this name is refused with an exception while the server's
            // instance is taken.
            Assert.Throws<Exception>(() => new NamedPipeClientStreamEnh(name, true));
        }

        [Fact]
        public void ReadsTimeOutAndBadArgumentsAreRefused()
        {
            string name = NewName();
            var server = new NamedPipeServerStreamEnh(name, true);
            var client = new NamedPipeClientStreamEnh(name, true);
            Assert.True(server.WaitForConnection(5000));
            client.ReadTimeout = 200;
            Assert.Equal(200, client.ReadTimeout);
            // With ReadTimeout at 200 ms and nothing written, the read throws TimeoutException
            // instead of blocking.
            Assert.Throws<TimeoutException>(() => ReadText(client, 10));
            Assert.Throws<ArgumentOutOfRangeException>(() => client.Read(new byte[10], 1, 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => client.Write(new byte[10], 1, 5));
            Assert.Throws<ArgumentException>(() => new NamedPipeServerStreamEnh(@"bad\name"));
            // A name no server has created can't be opened, and the error message begins with this
            // fixed text.
            Assert.StartsWith("Failed to open pipe!", Assert.Throws<Exception>(() => new NamedPipeClientStreamEnh(NewName())).Message);
        }

        [Fact]
        public void DisconnectingFreesTheInstanceForTheNextClient()
        {
            string name = NewName();
            var server = new NamedPipeServerStreamEnh(name, true);
            var first = new NamedPipeClientStreamEnh(name, true);
            Assert.True(server.WaitForConnection(5000));
            server.DisconnectClient();
            // After DisconnectClient, the old client's read returns 0 bytes, seen as "", which
            // marks end of stream rather than an error.
            Assert.Equal("", ReadText(first, 10));

            // The same server object can then wait for and accept a new client.
            var second = new NamedPipeClientStreamEnh(name, true);
            Assert.True(server.WaitForConnection(5000));
            WriteText(second, "again");
            Assert.Equal("again", ReadText(server, 10));
        }

        [Fact]
        public void DisposeClosesThePipeAtOnce()
        {
            string name = NewName();
            var server = new NamedPipeServerStreamEnh(name, true);
            var client = new NamedPipeClientStreamEnh(name, true);
            Assert.True(server.WaitForConnection(5000));
            // The timeout keeps the reads below from hanging the test if data never arrives.
            server.ReadTimeout = 5000;
            WriteText(client, "bye");
            client.Dispose();
            // What was sent still comes, then the end of the stream.
            Assert.Equal("bye", ReadText(server, 10));
            Assert.Equal("", ReadText(server, 10));
            server.Dispose();
            // Once the server is disposed, its name can no longer be opened by a client.
            Assert.Throws<Exception>(() => new NamedPipeClientStreamEnh(name, true));
        }

        [Fact]
        public void ReadAndWriteOnTwoThreadsKeepTheirData()
        {
            string name = NewName();
            var server = new NamedPipeServerStreamEnh(name, true);
            var client = new NamedPipeClientStreamEnh(name, true);
            Assert.True(server.WaitForConnection(5000));
            server.ReadTimeout = 5000;
            var pending = Task.Factory.StartNew(() => ReadText(server, 100), TaskCreationOptions.LongRunning);
            Thread.Sleep(300);
            WriteText(server, "world");
            Assert.Equal("world", ReadText(client, 100));
            WriteText(client, "hello");
            // The read that waited through the server's write receives only the client's data.
            Assert.Equal("hello", pending.Result);

            // A read waiting on another thread ends when its stream is disposed, and takes nothing
            // from a pipe opened after it.
            pending = Task.Factory.StartNew(() => ReadText(server, 100), TaskCreationOptions.LongRunning);
            Thread.Sleep(300);
            server.Dispose();
            string otherName = NewName();
            var other = new NamedPipeServerStreamEnh(otherName, true);
            var otherClient = new NamedPipeClientStreamEnh(otherName, true);
            Assert.True(other.WaitForConnection(5000));
            other.ReadTimeout = 5000;
            WriteText(otherClient, "mine");
            // This pipe's own reader gets the whole message, so the read left pending on the
            // disposed stream took none of it.
            Assert.Equal("mine", ReadText(other, 100));
            // WaitAndUnwrapException must surface the IOException itself, since Assert.Throws
            // matches the exact type and not an AggregateException around it.
            Assert.Throws<IOException>(() => pending.WaitAndUnwrapException());
        }
    }
}
