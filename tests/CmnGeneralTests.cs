/*
 * Exercises the CmnGeneral helpers with xUnit facts. Covered are the Archive binary reader and
 * writer (modes, byte limits, saved stream state, context stack, little-endian conversions, short
 * reads), VirtualStream windows over a backing stream, and the XML serialization helpers. Also
 * covered are the retry, APM and batch helpers in TaskExtensions, DebugTextReader, and
 * command-line argument parsing. Each test builds its own streams, files or tokens. Round trips
 * rewind the written MemoryStream to position 0 before a LOAD archive reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;

using CmnGeneral;
using TaskExtensions = CmnGeneral.TaskExtensions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Round trips here write with a STORE archive and read with a LOAD archive over the same
    /// bytes, so the LOAD side must ask for values in the same order and types they were written.
    /// </summary>
    public class ArchiveTests
    {
        [Fact]
        public void StoresAndLoadsValuesArraysStringsAndDates()
        {
            var stream = new MemoryStream();
            var ar = new Archive(stream, Archive.MODE.STORE);
            int number = 42;
            string text = "héllo wörld";
            string empty = "";
            DateTime when = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            ar.Process(ref number);
            ar.Process(ref text);
            ar.Process(ref empty);
            ar.Process(ref when);
            // Writes the array's elements; the LOAD side fills a preallocated array of the same
            // length with Read.
            ar.Write(new double[] { 1.5, -2.25, 1e300 });

            stream.Position = 0;
            ar = new Archive(stream, Archive.MODE.LOAD);
            int number2 = 0;
            string text2 = null, empty2 = null;
            DateTime when2 = default(DateTime);
            var values = new double[3];
            ar.Process(ref number2);
            ar.Process(ref text2);
            ar.Process(ref empty2);
            ar.Process(ref when2);
            ar.Read(values);
            Assert.Equal(42, number2);
            Assert.Equal(text, text2);
            Assert.Equal("", empty2);
            Assert.Equal(when, when2);
            // The round trip keeps the DateTimeKind as well as the ticks, so a UTC value comes
            // back as UTC.
            Assert.Equal(DateTimeKind.Utc, when2.Kind);
            Assert.Equal(new double[] { 1.5, -2.25, 1e300 }, values);
        }

        [Fact]
        public void ReadsPositiveLengthAsUtf8()
        {
            var stream = new MemoryStream();
            // Writes the length prefix 3 as an int and then the raw bytes by hand, showing that a
            // positive length counts the UTF-8 bytes that follow.
            new Archive(stream, Archive.MODE.STORE).Write(3);
            stream.Write(new byte[] { (byte)'a', (byte)'b', (byte)'c' }, 0, 3);
            stream.Position = 0;
            string value;
            new Archive(stream, Archive.MODE.LOAD).Read(out value);
            Assert.Equal("abc", value);
        }

        [Fact]
        public void ShortOrCorruptInputIsEndOfFile()
        {
            // Four bytes cannot supply the eight a long needs, so the read fails with END_OF_FILE
            // instead of returning a partial value.
            var ex = Assert.Throws<Archive.Exception>(() => { long value; new Archive(new MemoryStream(new byte[4]), Archive.MODE.LOAD).Read(out value); });
            Assert.Equal(Archive.Exception.CAUSE.END_OF_FILE, ex.m_eCause);

            // A string length far past the end fails before anything is allocated.
            var stream = new MemoryStream();
            new Archive(stream, Archive.MODE.STORE).Write(-1000000);
            stream.Position = 0;
            ex = Assert.Throws<Archive.Exception>(() => { string value; new Archive(stream, Archive.MODE.LOAD).Read(out value); });
            Assert.Equal(Archive.Exception.CAUSE.END_OF_FILE, ex.m_eCause);
        }

        /// <summary>
        /// Hands out at most three bytes a read, as network and compressed streams may.
        /// </summary>
        class TrickleStream : MemoryStream
        {
            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 3));
            }
        }

        [Fact]
        public void LoadsFromStreamsThatReturnFewerBytesThanAsked()
        {
            var stream = new TrickleStream();
            var ar = new Archive(stream, Archive.MODE.STORE);
            // The 15-byte string and the 24 bytes of longs each need several three-byte reads, so
            // this passes only if Archive keeps reading until each value is complete.
            ar.Write("a longer string");
            ar.Write(new long[] { 1, 2, 3 });
            stream.Position = 0;
            ar = new Archive(stream, Archive.MODE.LOAD);
            string text;
            var values = new long[3];
            ar.Read(out text);
            ar.Read(values);
            Assert.Equal("a longer string", text);
            Assert.Equal(new long[] { 1, 2, 3 }, values);

            // Five bytes of a long: the reads stop at the end of the stream.
            stream = new TrickleStream();
            // Five zero bytes: the trickle yields 3, then 2, then 0, and that empty read ends
            // loading with END_OF_FILE.
            stream.Write(new byte[5], 0, 5);
            stream.Position = 0;
            ar = new Archive(stream, Archive.MODE.LOAD);
            Assert.Equal(Archive.Exception.CAUSE.END_OF_FILE, Assert.Throws<Archive.Exception>(() => { long value; ar.Read(out value); }).m_eCause);
        }

        [Fact]
        public void ModeIsEnforced()
        {
            var load = new Archive(new MemoryStream(), Archive.MODE.LOAD);
            // A LOAD archive refuses writes with READ_ONLY, and a STORE archive refuses reads with
            // WRITE_ONLY.
            Assert.Equal(Archive.Exception.CAUSE.READ_ONLY, Assert.Throws<Archive.Exception>(() => load.Write(1)).m_eCause);
            var store = new Archive(new MemoryStream(), Archive.MODE.STORE);
            Assert.Equal(Archive.Exception.CAUSE.WRITE_ONLY, Assert.Throws<Archive.Exception>(() => { int v; store.Read(out v); }).m_eCause);
        }

        [Fact]
        public void ByteLimitRejectsWholeWritesAndReads()
        {
            var stream = new MemoryStream();
            var ar = new Archive(stream, Archive.MODE.STORE);
            Assert.False(ar.ByteLimitEnabled);
            // Enabling the limit while no MaxBytes has been set throws; assigning MaxBytes below
            // switches the limit on.
            Assert.Throws<InvalidOperationException>(() => ar.ByteLimitEnabled = true);

            ar.MaxBytes = 6;
            ar.Write(7);
            // MaxBytes counts down as bytes are written: 6 minus the 4 bytes of the int leaves 2.
            Assert.Equal(2, ar.MaxBytes);
            Assert.Throws<Archive.ByteLimitException>(() => ar.Write(8));
            // The rejected 4-byte write left nothing behind, so the stream still holds only the
            // first int.
            Assert.Equal(4, stream.Length);
            ar.ByteLimitEnabled = false;
            // With the limit switched off, the 8-byte long is written even though only 2 bytes
            // remained.
            ar.Write(8L);

            stream.Position = 0;
            var load = new Archive(stream, Archive.MODE.LOAD) { MaxBytes = 3 };
            bool bExceeds;
            // Asking RawRead for 4 bytes under a limit of 3 reads nothing, reports the overrun
            // through bExceeds and leaves the position at 0.
            Assert.Equal(0, load.RawRead(new byte[4], 0, 4, out bExceeds));
            Assert.True(bExceeds);
            Assert.Equal(0, load.StreamPos);
        }

        [Fact]
        public void StreamStateRestoresPositionAndLimit()
        {
            var stream = new MemoryStream(new byte[16]);
            var ar = new Archive(stream, Archive.MODE.LOAD) { MaxBytes = 12 };
            // The snapshot holds position 0 and limit 12; reading an int moves to position 4 and
            // lowers the limit to 8, and assigning the snapshot back restores both.
            var state = ar.StreamState;
            int value;
            ar.Read(out value);
            Assert.Equal(8, ar.MaxBytes);
            ar.StreamState = state;
            Assert.Equal(0, ar.StreamPos);
            Assert.Equal(12, ar.MaxBytes);
        }

        class ChildContext : Archive.ArchiveContext
        {
            /// <summary>
            /// CreateNew is what SaveContext calls without an argument, so a fresh context keeps
            /// the current context's type.
            /// </summary>
            public override Archive.ArchiveContext CreateNew() { return new ChildContext(); }
        }

        [Fact]
        public void ContextsStackAndKeepTheRoot()
        {
            var ar = new Archive(new MemoryStream(), Archive.MODE.STORE);
            var root = ar.Context;
            var child = new ChildContext();
            ar.SaveContext(child);
            Assert.Same(child, ar.Context);
            // With no argument, SaveContext pushes a new context made by the current one's
            // CreateNew, so it is a different ChildContext.
            ar.SaveContext();
            Assert.IsType<ChildContext>(ar.Context);
            Assert.NotSame(child, ar.Context);
            ar.RestoreContext();
            ar.RestoreContext();
            // Three restores follow only two saves; the extra restore does not remove the root,
            // which stays current.
            ar.RestoreContext();
            Assert.Same(root, ar.Context);
        }

        [Fact]
        public void ValueConversionsAreLittleEndian()
        {
            Assert.Equal(new byte[] { 1, 0, 0, 0 }, Archive.GetBytes(1));
            int count;
            // Reading starts at offset 1, so bytes 1 and 2 form the little-endian short 0x0201
            // (513), and count reports the 2 bytes consumed.
            Assert.Equal(0x0201, Archive.ToValue<short>(new byte[] { 9, 1, 2 }, 1, out count));
            Assert.Equal(2, count);
        }
    }

    public class VirtualStreamTests
    {
        [Fact]
        public void ReadsAndWritesOnlyItsRegion()
        {
            var backing = new MemoryStream(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            // A 50-byte window starting at offset 30 of a backing stream whose byte at index i
            // holds the value i.
            var region = new VirtualStream(backing, 30, 50);
            Assert.Equal(50, region.Length);

            // Seeking 5 back from the window's end sets position 45, so a 20-byte read returns
            // only the 5 bytes up to 50, starting with backing byte 30 + 45 = 75.
            region.Seek(-5, SeekOrigin.End);
            var buffer = new byte[20];
            Assert.Equal(5, region.Read(buffer, 0, 20));
            Assert.Equal(75, buffer[0]);
            // At the window's end reads return 0, even though the backing stream holds more bytes.
            Assert.Equal(0, region.Read(buffer, 0, 20));

            region.Position = 48;
            // A write past the window end is rejected whole, because 48 + 3 exceeds 50.
            Assert.Throws<ArgumentOutOfRangeException>(() => region.Write(new byte[3], 0, 3));
            region.Write(new byte[] { 200, 201 }, 0, 2);
            Assert.Equal(200, backing.ToArray()[78]);
            // The two bytes land at backing indexes 78 and 79, while index 80 lies outside the
            // window and keeps its value.
            Assert.Equal(80, backing.ToArray()[80]);
            // A negative position throws a plain Exception with this message, not
            // ArgumentOutOfRangeException.
            Assert.Equal("Invalid stream position!", Assert.Throws<Exception>(() => region.Position = -1).Message);
        }

        [Fact]
        public void GrowsTheBackingStreamButNeverShrinksIt()
        {
            var backing = new MemoryStream();
            backing.Write(new byte[10], 0, 10);
            // Only an offset is given, so the window starts at 20, past the backing stream's 10
            // bytes, and has length 0.
            var region = new VirtualStream(backing, 20);
            Assert.Equal(0, region.Length);
            region.SetLength(5);
            // Growing the window to 5 extends the backing stream to 20 + 5 = 25 bytes.
            Assert.Equal(25, backing.Length);
            region.SetLength(1);
            // Shrinking to 1 changes only the window's length; the backing stream keeps its 25
            // bytes.
            Assert.Equal(25, backing.Length);
            Assert.Equal(1, region.Length);
            // A window created with a fixed length of 4 throws when asked to grow to 5.
            Assert.Throws<ArgumentOutOfRangeException>(() => new VirtualStream(backing, 0, 4).SetLength(5));
        }
    }

    public class XmlExtensionsTests
    {
        public class Item
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// This namespace must match the xmlns of the parsed element for ToObject to read it.
        /// </summary>
        [XmlRoot(Namespace = "urn:tests")]
        public class Setting
        {
            public string Name { get; set; }
        }

        [Fact]
        public void DefaultRootNamesMatchWhatIsWritten()
        {
            // Takes the lone Setting child, which inherits the urn:tests namespace from its parent
            // element.
            var element = XElement.Parse("<Settings xmlns='urn:tests'><Setting><Name>speed</Name></Setting></Settings>").Elements().Single();
            Assert.Equal("speed", element.ToObject<Setting>().Name);

            string path = Path.GetTempFileName();
            try
            {
                // Round trips a List<int> through a temporary file that the finally block deletes
                // whether or not the asserts pass.
                new List<int> { 1, 2, 3 }.SaveAsXml(path);
                Assert.Equal(new[] { 1, 2, 3 }, XmlExtensions.LoadFromXml<List<int>>(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RoundTripsThroughElementsAndFiles()
        {
            var item = new Item() { Name = "box", Count = 3 };
            // The given element name replaces the type's default root name, and ToObject still
            // reads the element back.
            XElement element = item.ToXElement("Thing");
            Assert.Equal("Thing", element.Name.LocalName);
            Assert.Equal("box", element.Element("Name").Value);
            Item back = element.ToObject<Item>();
            Assert.Equal(3, back.Count);

            string path = Path.GetTempFileName();
            try
            {
                item.SaveAsXml(path);
                Assert.Equal("box", XmlExtensions.LoadFromXml<Item>(path).Name);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }

    public class TaskExtensionsTests
    {
        /// <summary>
        /// Turns off exponential backoff and collects every reported error in the given list, so
        /// these tests do not sit through backoff delays.
        /// </summary>
        static TaskExtensions.RetryOptions NoDelay(List<TaskExtensions.ErrorInfo> errors)
        {
            return new TaskExtensions.RetryOptions() { ExponentialBackoff = false, ReportError = errors.Add };
        }

        [Fact]
        public void RetriesUntilSuccessAndReportsEachError()
        {
            var errors = new List<TaskExtensions.ErrorInfo>();
            int calls = 0;
            // The action fails on calls 1 and 2 and succeeds on call 3; each failure is reported
            // with its running count of consecutive errors.
            TaskExtensions.PerformWithRetry(() => { if (++calls < 3) throw new IOException("fail " + calls); }, NoDelay(errors));
            Assert.Equal(3, calls);
            Assert.Equal(new[] { 1, 2 }, errors.Select(e => e.ConsecutiveErrors));
            Assert.Equal("fail 2", errors[1].Message);
        }

        [Fact]
        public void RethrowsTheLastErrorAndNeverRetriesSecurityErrors()
        {
            int calls = 0;
            // With these options the action runs three times, and the exception from the last try
            // is the one rethrown.
            var ex = Assert.Throws<IOException>(() => TaskExtensions.PerformWithRetry(() => { throw new IOException("try " + ++calls); }, NoDelay(new List<TaskExtensions.ErrorInfo>())));
            Assert.Equal("try 3", ex.Message);

            calls = 0;
            // A SecurityException ends retrying after the first call.
            Assert.Throws<SecurityException>(() => TaskExtensions.PerformWithRetry(() => { calls++; throw new SecurityException(); }));
            Assert.Equal(1, calls);
            // A negative MaximumTries is rejected with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => TaskExtensions.PerformWithRetry(() => { }, new TaskExtensions.RetryOptions() { MaximumTries = -1 }));
        }

        [Fact]
        public void BacksOffAndStopsWhenCancelled()
        {
            int calls = 0;
            var started = DateTime.UtcNow;
            Assert.Throws<IOException>(() => TaskExtensions.PerformWithRetry(() => { calls++; throw new IOException(); }, new TaskExtensions.RetryOptions() { MaximumTries = 3 }));
            // No delay before the second try, one second before the third.
            Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 0.9, 3);

            // The token fires after 300 ms, while the first 10-second delay is still running, so
            // the wait is cut short after one call and a cancellation exception is thrown.
            var source = new CancellationTokenSource(300);
            calls = 0;
            Assert.ThrowsAny<OperationCanceledException>(() => TaskExtensions.PerformWithRetry(() => { calls++; throw new IOException(); },
                new TaskExtensions.RetryOptions() { MaximumTries = 0, MinimumDelay = TimeSpan.FromSeconds(10), CancellationToken = source.Token }));
            Assert.Equal(1, calls);
        }

        [Fact]
        public async Task RetriesAsyncActions()
        {
            var errors = new List<TaskExtensions.ErrorInfo>();
            int calls = 0;
            // Task.Yield makes each try complete asynchronously; the second try succeeds, so
            // exactly one error is reported.
            await TaskExtensions.PerformWithRetryAsync(async () => { await Task.Yield(); if (++calls < 2) throw new IOException(); }, NoDelay(errors));
            Assert.Equal(2, calls);
            Assert.Single(errors);
            // This call reuses the errors list, and the assert checks only that an always-failing
            // action ends with its IOException.
            await Assert.ThrowsAsync<IOException>(() => TaskExtensions.PerformWithRetryAsync(async () => { await Task.Yield(); throw new IOException(); }, NoDelay(errors)));
        }

        [Fact]
        public void AsApmCarriesStateResultAndFault()
        {
            var done = new TaskCompletionSource<IAsyncResult>();
            // The callback receives the same IAsyncResult that AsApm returns, and that result is a
            // Task<int> carrying 5.
            IAsyncResult result = Task.FromResult(5).AsApm(r => done.SetResult(r), "state");
            Assert.Same(result, done.Task.Result);
            Assert.Equal("state", result.AsyncState);
            Assert.Equal(5, ((Task<int>)result).Result);

            // A faulted task keeps its fault through AsApm even with no callback or state, and
            // WaitAndUnwrapException rethrows the IOException itself, not an AggregateException.
            var faulted = Task.Run(new Func<int>(() => { throw new IOException("bad"); })).AsApm(null, null);
            Assert.Equal("bad", Assert.Throws<IOException>(() => ((Task<int>)faulted).WaitAndUnwrapException()).Message);
        }

        [Fact]
        public void WaitAndUnwrapExceptionRemovesNestedAggregates()
        {
            // A fault that is itself an AggregateException with one inner exception is unwrapped
            // all the way down to that IOException.
            var nested = Task.FromException(new AggregateException(new IOException("inner")));
            Assert.Equal("inner", Assert.Throws<IOException>(() => nested.WaitAndUnwrapException()).Message);
            // Two different faults cannot be reduced to one, so the AggregateException stays and
            // keeps both inner exceptions.
            var two = Task.WhenAll(Task.FromException(new IOException()), Task.FromException(new InvalidOperationException()));
            Assert.Equal(2, Assert.Throws<AggregateException>(() => two.WaitAndUnwrapException()).InnerExceptions.Count);
        }

        [Fact]
        public void BatchCancelsTheOthersAndRethrowsTheFirstError()
        {
            var source = new CancellationTokenSource();
            bool bOtherCancelled = false;
            // The second action blocks on the shared token for up to 5 seconds; WaitOne returns
            // true only if the batch cancels the source after the first action throws.
            var actions = new Action[]
            {
                () => { throw new IOException("first"); },
                () => { bOtherCancelled = source.Token.WaitHandle.WaitOne(5000); },
            };
            // Wait wraps the batch's fault in an AggregateException whose inner exception is the
            // first action's IOException.
            var ex = Assert.Throws<AggregateException>(() => actions.ExecuteAsBatchAsync(source).Wait());
            Assert.Equal("first", ex.InnerException.Message);
            Assert.True(bOtherCancelled);
            // An empty batch completes without error.
            actions.Take(0).ExecuteAsBatchAsync(new CancellationTokenSource()).Wait();
        }
    }

    public class DebugTextReaderTests
    {
        class ClosingReader : StringReader
        {
            public bool bClosed;
            public ClosingReader(string s) : base(s) { }
            public override void Close() { bClosed = true; base.Close(); }
        }

        [Fact]
        public void PassesTextThroughAndClosesOnlyWhenAsked()
        {
            var inner = new ClosingReader("abcdef");
            using (var reader = new DebugTextReader(inner))
            {
                // Peek returns the next character without consuming it, so Read then returns the
                // same 'a'.
                Assert.Equal('a', reader.Peek());
                Assert.Equal('a', reader.Read());
                var buffer = new char[10];
                // Fills buffer positions 2 to 4 with the next three characters.
                Assert.Equal(3, reader.Read(buffer, 2, 3));
                Assert.Equal("bcd", new string(buffer, 2, 3));
                Assert.Equal("ef", reader.ReadToEnd());
                Assert.Equal(-1, reader.Read());
            }
            // Disposing the wrapper closes the inner reader by default.
            Assert.True(inner.bClosed);

            inner = new ClosingReader("x");
            // With AutoClose off, disposing the wrapper leaves the inner reader open.
            new DebugTextReader(inner) { AutoClose = false }.Dispose();
            Assert.False(inner.bClosed);
        }
    }

    public class ArgumentInfoTests
    {
        [Fact]
        public void SplitsSwitchNameAndValue()
        {
            // Only the first '=' splits the name from the value, so the URL's own '=' stays in the
            // value.
            var arg = new _CommandLineExtensions.ArgumentInfo("--url=http://h/?a=b");
            Assert.Equal(_CommandLineExtensions.SWITCH_TYPE.DOUBLE_DASH, arg.SwitchType);
            Assert.Equal("url", arg.Name);
            Assert.Equal("http://h/?a=b", arg.Value);

            arg = new _CommandLineExtensions.ArgumentInfo("-v");
            Assert.Equal(_CommandLineExtensions.SWITCH_TYPE.DASH, arg.SwitchType);
            // A switch with no '=' has a null value, while '/x=' has an empty one.
            Assert.Null(arg.Value);
            Assert.Equal(_CommandLineExtensions.SWITCH_TYPE.SLASH, new _CommandLineExtensions.ArgumentInfo("/x=").SwitchType);
            Assert.Equal("", new _CommandLineExtensions.ArgumentInfo("/x=").Value);
            Assert.Equal(_CommandLineExtensions.SWITCH_TYPE.NONE, new _CommandLineExtensions.ArgumentInfo("file").SwitchType);
        }

        [Fact]
        public void MatchesNamesIgnoringCaseUnlessAsked()
        {
            var arg = new _CommandLineExtensions.ArgumentInfo("--Port=1");
            Assert.True(arg.IsMatch("port"));
            // Passing true makes matching case-sensitive, and a prefix of the name never matches.
            Assert.False(arg.IsMatch("port", true));
            Assert.False(arg.IsMatch("por"));
        }
    }
}
