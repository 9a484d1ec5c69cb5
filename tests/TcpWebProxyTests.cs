/*
 * Tests the TCP web proxy at three levels: the CommBuffer ring buffer, the shared contract types
 * Listener, ExceptionInfo and RemoteException, and traffic through two live proxy servers.
 * ProxyServers starts an open server and a password-protected one once, and xUnit hands that one
 * instance to every test in the "Proxy" collection through its constructor. End-to-end tests
 * publish a loopback target with ServerConnector, wait in PublishAsync until the proxy lists it,
 * then reach it through a ClientConnector on a free local port, through TcpWebProxyClient calls,
 * or through ProxySocket. EchoServer and its Serve helper supply the targets, while ClientPool and
 * ShortTimeoutHandler subclass the client types to reach members the tests need for set-up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using PdbWebAPI;
using TcpWebProxy_API;
using TcpWebProxy_Client;
using TcpWebProxy_Interface;
using Xunit;

namespace Tests
{
    public class CommBufferTests
    {
        [Fact]
        public void WrapsAroundAndKeepsOrder()
        {
            // A buffer made with 8 holds at most 7 bytes, as Length shows in the next test.
            var buffer = new CommBuffer(8);
            Assert.Equal(5, buffer.Enqueue(new byte[] { 1, 2, 3, 4, 5 }));
            var output = new byte[8];
            Assert.Equal(4, buffer.Dequeue(output, 0, 4));
            // After 5 in and 4 out, 1 byte remains; 5 more make 6, running past the end of the
            // store and wrapping, and FreeSpace is 7 − 6 = 1.
            Assert.Equal(5, buffer.Enqueue(new byte[] { 6, 7, 8, 9, 10 }));
            Assert.Equal(6, buffer.ContentLength);
            Assert.Equal(1, buffer.FreeSpace);
            // Dequeue with only an offset takes everything stored, here 6 bytes into output[1..6],
            // in the order they were queued across the wrap.
            Assert.Equal(6, buffer.Dequeue(output, 1));
            Assert.Equal(new byte[] { 5, 6, 7, 8, 9, 10 }, output.Skip(1).Take(6));
            Assert.True(buffer.Empty);
        }

        [Fact]
        public void FullBufferTakesOnlyWhatFits()
        {
            var buffer = new CommBuffer(8);
            Assert.Equal(7, buffer.Length);
            // Enqueue takes what fits, 7 of the 10 bytes, and returns that count instead of
            // throwing.
            Assert.Equal(7, buffer.Enqueue(new byte[10], 0, 10));
            Assert.Equal(0, buffer.FreeSpace);
            Assert.False(buffer.Empty);
            // A full buffer takes 0 bytes of a further enqueue.
            Assert.Equal(0, buffer.Enqueue(new byte[] { 1 }));
            // Offset 1 with count 2 runs past the 2-byte array, and this is refused even though
            // the buffer is full.
            Assert.Throws<ArgumentOutOfRangeException>(() => buffer.Enqueue(new byte[2], 1, 2));
            buffer.Clear();
            Assert.Equal(0, buffer.ContentLength);
        }
    }

    public class ProxyContractTests
    {
        [Fact]
        public void ListenersMatchByDescriptionAndPortAlone()
        {
            var a = new Listener() { Description = "plc", Port = 502, LastActiveTime = DateTime.UtcNow };
            var b = new Listener() { Description = "plc", Port = 502 };
            // Equality ignores LastActiveTime, so a listener read back from the server with a
            // timestamp still matches one built from a description and port, which PublishAsync
            // relies on through Contains.
            Assert.True(a.Equals(b));
            Assert.True(a.Equals((object)b));
            // Equal listeners give equal hash codes, so they behave alike as keys in hashed
            // collections.
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.False(a.Equals(new Listener() { Description = "plc", Port = 503 }));
            // Comparing with an object of another type returns false instead of throwing.
            Assert.False(a.Equals("plc"));
            // The port is put in brackets before the description, the same form the server's error
            // text uses in ServerErrorsAndDownServersReachTheCaller.
            Assert.Equal("[502]: plc", a.ToString());
        }

        [Fact]
        public void ExceptionInfoBecomesRemoteException()
        {
            Exception original;
            // The exception is thrown and caught so it carries a stack trace, which an exception
            // that is only constructed does not have.
            try
            {
                var ex = new InvalidOperationException("went wrong") { Source = "server" };
                ex.Data["Where"] = "here";
                throw ex;
            }
            catch (Exception ex)
            {
                original = ex;
            }
            // RemoteException rebuilds message, source, HResult, Data and stack trace from the
            // captured ExceptionInfo, as a caller on the far side of the proxy would see them.
            var remote = new RemoteException(new ExceptionInfo(original));
            Assert.Equal("went wrong", remote.Message);
            Assert.Equal("server", remote.Source);
            Assert.Equal(original.HResult, remote.HResult);
            Assert.Equal("here", remote.Data["Where"]);
            Assert.Contains("ExceptionInfoBecomesRemoteException", remote.StackTrace);
            Assert.Throws<KeyNotFoundException>(() => new RemoteException(new ExceptionInfo()));
        }
    }

    /// <summary>
    /// Two proxy servers started as their Main starts them: one that accepts every caller, as the
    /// connectors need, and one that accepts only user "admin" with password "secret".
    /// </summary>
    public class ProxyServers : IDisposable
    {
        /// <summary>
        /// Each URL gets its own free loopback port when the fixture is built.
        /// </summary>
        public string OpenUrl = "http://127.0.0.1:" + FreePort() + "/";
        public string SecuredUrl = "http://127.0.0.1:" + FreePort() + "/";
        IDisposable m_Open, m_Secured;

        public ProxyServers()
        {
            // Raising the per-host connection limit lets the many simultaneous requests to the one
            // loopback host run together instead of queuing.
            ServicePointManager.DefaultConnectionLimit = 1000;
            // Null user and password give the open server that needs no sign-in; Dispose releases
            // the returned handles once the collection's tests are done.
            m_Open = TcpWebProxy_Server.Program.Start(OpenUrl, null, null);
            m_Secured = TcpWebProxy_Server.Program.Start(SecuredUrl, "admin", "secret");
        }

        public void Dispose()
        {
            m_Open.Dispose();
            m_Secured.Dispose();
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, and the listener is stopped right away so the
            // caller can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Tests marked [Collection("Proxy")] share one ProxyServers instance and run one after
    /// another, not in parallel.
    /// </summary>
    [CollectionDefinition("Proxy")]
    public class ProxyCollection : ICollectionFixture<ProxyServers> { }

    /// <summary>
    /// Gives the tests the lock of the shared HttpClient pool, so no other call can put a client
    /// back between the tests' set-up and their call taking one.
    /// </summary>
    class ClientPool : TcpWebProxyClient
    {
        ClientPool() : base("x") { }
        /// <summary>
        /// Exposes the base type's static list of HttpClients that TcpWebProxyClient instances
        /// share, so tests can lock it and add to it.
        /// </summary>
        public static List<HttpClient> Pool { get { return m_ClientPool; } }
    }

    /// <summary>
    /// A loopback TCP server that sends back what it receives, and tells when a client closed.
    /// </summary>
    class EchoServer
    {
        public int Port;
        /// <summary>
        /// Completes when any client's stream reaches end of input, so a test can wait for a close
        /// carried through the proxy; TrySetResult lets later closes pass without throwing.
        /// </summary>
        public TaskCompletionSource<bool> ClientClosed = new TaskCompletionSource<bool>();
        /// <summary>
        /// Every accepted client is kept so a test can close the latest one from the server side;
        /// it is locked because handlers run on pool threads.
        /// </summary>
        public List<TcpClient> Clients = new List<TcpClient>();

        public EchoServer()
        {
            Port = Serve(async client =>
            {
                lock (Clients)
                    Clients.Add(client);
                var stream = client.GetStream();
                var buffer = new byte[4096];
                int count;
                // ReadAsync returns 0 once the peer has closed its sending side, which ends the
                // echo loop.
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    await stream.WriteAsync(buffer, 0, count);
                ClientClosed.TrySetResult(true);
            });
        }

        /// <summary>
        /// Starts a loopback server that hands each accepted client to handle, and returns its port.
        /// </summary>
        public static int Serve(Func<TcpClient, Task> handle)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    // Each client's handler runs on its own task, so a slow connection doesn't
                    // hold up the next accept.
                    Task.Run(() => handle(client));
                }
            });
            // The port is read after Start, by which time the OS has assigned it.
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }

    /// <summary>
    /// Forwards a TCP connection through the proxy with a short receive timeout, as ServerHandler
    /// does with its five minutes.
    /// </summary>
    class ShortTimeoutHandler : TcpClientHandler
    {
        public ShortTimeoutHandler(string proxyEndpoint, Guid socketID, TcpClient tcpClient)
            : base(proxyEndpoint, "short timeout")
        {
            // Setting the inherited m_SocketID and m_TcpClient joins an already accepted proxy
            // socket to an already open TCP connection for StartAsync to forward between.
            m_SocketID = socketID;
            m_TcpClient = tcpClient;
            // 500 ms makes a target that sends nothing end the forwarding within the test's time.
            m_TcpClient.ReceiveTimeout = 500;
        }

        public Task Start()
        {
            return StartAsync();
        }
    }

    [Collection("Proxy")]
    public class TcpWebProxyTests
    {
        ProxyServers m_Servers;

        public TcpWebProxyTests(ProxyServers servers)
        {
            m_Servers = servers;
        }

        /// <summary>
        /// Reads until count bytes arrived or the stream ended; each read races 30 s, so lost data
        /// fails the test with TimeoutException instead of hanging it. Asking for more than will
        /// come, as 1 byte from a closed connection or 7 from a 6-byte greeting, returns what came
        /// before the end, so "" means the far side closed.
        /// </summary>
        static async Task<string> ReadAtLeastAsync(Stream stream, int count)
        {
            var buffer = new byte[count];
            int total = 0;
            while (total < count)
            {
                var read = stream.ReadAsync(buffer, total, count - total);
                if (await Task.WhenAny(read, Task.Delay(30000)) != read)
                    throw new TimeoutException();
                if (read.Result == 0)
                    break;
                total += read.Result;
            }
            return Encoding.ASCII.GetString(buffer, 0, total);
        }

        async Task PublishAsync(string description, int port)
        {
            var client = new TcpWebProxyClient(m_Servers.OpenUrl);
            // Polls the listener list every 100 ms, up to 100 times or about 10 s, until the
            // registration appears; if it never does it returns quietly and the test's next step
            // fails instead.
            for (int i = 0; i < 100 && !(await client.GetListenersAsync()).Contains(new Listener() { Description = description, Port = port }); i++)
                await Task.Delay(100);
        }

        [Fact]
        public async Task TestConnectionNeedsNoSignIn()
        {
            var client = new TcpWebProxyClient(m_Servers.SecuredUrl);
            // The secured server answers TestConnectionAsync though no credentials were set.
            Assert.Equal("ping", await client.TestConnectionAsync("ping"));
        }

        [Fact]
        public async Task SignInWithTheRightPasswordOnlyAndSignInAgainForAForgottenToken()
        {
            var client = new TcpWebProxyClient(m_Servers.SecuredUrl);
            Task<Listener[]> call;
            lock (ClientPool.Pool)
            {
                client.SetLoginCredentials("admin", "wrong");
                call = client.GetListenersAsync();
            }
            Assert.Equal("Authentication failed!", (await Assert.ThrowsAsync<Exception>(() => call)).Message);

            var forgotten = new HttpClient();
            forgotten.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/bson"));
            forgotten.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "forgotten");
            lock (ClientPool.Pool)
            {
                client.SetLoginCredentials("admin", "secret");
                // A pooled client holding a bearer token the server never issued is put in the
                // pool for the call to take; the call still returns listeners only if the client
                // signs in again after the token is refused.
                ClientPool.Pool.Add(forgotten);
                call = client.GetListenersAsync();
            }
            Assert.NotNull(await call);
            // The header on that same client no longer holds "forgotten", so the fresh token
            // replaced it in place.
            Assert.NotEqual("forgotten", forgotten.DefaultRequestHeaders.Authorization.Parameter);
        }

        [Fact]
        public async Task ServerErrorsAndDownServersReachTheCaller()
        {
            var client = new TcpWebProxyClient(m_Servers.OpenUrl);
            var ex = await Assert.ThrowsAsync<Exception>(() => client.ConnectAsync(new Listener() { Description = "nobody", Port = 1 }));
            // The server's error text comes back as the message of the Exception thrown, with a
            // RemoteException of the same text inside it.
            Assert.Equal("No listener [1]: nobody is registered!", ex.Message);
            Assert.IsType<RemoteException>(ex.InnerException);
            Assert.Equal(ex.Message, ex.InnerException.Message);

            // Nothing listens on a free port, so the call fails on the client side with a message
            // starting "Communications failed to server".
            var down = new TcpWebProxyClient("http://127.0.0.1:" + ProxyServers.FreePort());
            ex = await Assert.ThrowsAsync<Exception>(() => down.TestConnectionAsync("ping"));
            Assert.StartsWith("Communications failed to server", ex.Message);
        }

        [Fact]
        public async Task PublishedServerIsListedAndCarriesBytesBothWaysUntilClosed()
        {
            var echo = new EchoServer();
            // One second of slack keeps the LastActiveTime check from failing on small clock
            // differences.
            var started = DateTime.UtcNow.AddSeconds(-1);
            // ServerConnector registers "echo" with the open proxy and forwards connections it
            // receives through the proxy to the echo port on 127.0.0.1.
            using (new ServerConnector(m_Servers.OpenUrl, "echo", echo.Port, "127.0.0.1"))
            {
                await PublishAsync("echo", echo.Port);
                var listed = (await new TcpWebProxyClient(m_Servers.OpenUrl).GetListenersAsync()).Single(l => l.Description == "echo");
                Assert.Equal(echo.Port, listed.Port);
                Assert.True(listed.LastActiveTime >= started);

                int listenPort = ProxyServers.FreePort();
                // ClientConnector listens on listenPort and carries each local connection through
                // the proxy to the "echo" listener; the test needs no reference to it after
                // construction.
                new ClientConnector(m_Servers.OpenUrl, "echo", echo.Port, listenPort, IPAddress.Loopback);

                // Bytes go both ways in order, and a close on the local side reaches the server.
                using (var local = new TcpClient("127.0.0.1", listenPort))
                {
                    var stream = local.GetStream();
                    var sent = new StringBuilder();
                    for (int i = 0; i < 20; i++)
                    {
                        var line = "line " + i + "\n";
                        sent.Append(line);
                        stream.Write(Encoding.ASCII.GetBytes(line), 0, line.Length);
                    }
                    // Ten lines of 7 bytes and ten of 8, 150 bytes in all, must come back in the
                    // order sent.
                    Assert.Equal(sent.ToString(), await ReadAtLeastAsync(stream, sent.Length));
                }
                // Leaving the using closes the local client, and the echo server must then see end
                // of stream within 30 s.
                Assert.True(echo.ClientClosed.Task.Wait(30000));

                // A close on the server's side reaches the local client.
                using (var local = new TcpClient("127.0.0.1", listenPort))
                {
                    var stream = local.GetStream();
                    stream.Write(Encoding.ASCII.GetBytes("x"), 0, 1);
                    Assert.Equal("x", await ReadAtLeastAsync(stream, 1));
                    lock (echo.Clients)
                        echo.Clients.Last().Close();
                    Assert.Equal("", await ReadAtLeastAsync(stream, 1));
                }
            }
        }

        [Fact]
        public async Task LargeConcurrentSendsAllArriveBeforeTheClose()
        {
            var client = new TcpWebProxyClient(m_Servers.OpenUrl);
            // The same client both accepts on listener "large", port 1, and connects to it, so the
            // two socket IDs are the two ends of one proxied connection with no TCP target behind
            // it.
            var accept = client.AcceptAsync("large", 1);
            await PublishAsync("large", 1);
            var socketID = await client.ConnectAsync(new Listener() { Description = "large", Port = 1 });
            var random = new Random(1);
            long sent = 0;
            for (int round = 0; round < 25; round++)
            {
                // Each round sends four buffers of 1 to 65535 bytes at once; seed 1 makes the
                // sizes the same on every run.
                var sizes = Enumerable.Range(0, 4).Select(i => random.Next(1, 64 * 1024)).ToArray();
                var sends = Task.WhenAll(sizes.Select(size => client.SendAsync(socketID, new byte[size])));
                // Racing 30 s makes a stalled send fail the test instead of hanging it, and the
                // following await rethrows any send error.
                Assert.Same(sends, await Task.WhenAny(sends, Task.Delay(30000)));
                await sends;
                sent += sizes.Sum();
            }
            // Close is sent only after every send finished, so all data comes before it.
            await client.CloseAsync(socketID);

            var peerID = await accept;
            long received = 0;
            Packet packet;
            // A packet with null Data marks the close; only totals are compared, since concurrent
            // sends in a round need not keep their order.
            while ((packet = await client.ReceiveAsync(peerID)).Data != null)
                received += packet.Data.Length;
            Assert.Equal(sent, received);
            Assert.NotEqual(0u, packet.Sequence);
        }

        [Fact]
        public async Task ConnectionToAnUnreachablePublishedServerEnds()
        {
            // Nothing listens on this free port, so the published target refuses every connection.
            int deadPort = ProxyServers.FreePort();
            using (new ServerConnector(m_Servers.OpenUrl, "dead", deadPort, "127.0.0.1"))
            {
                await PublishAsync("dead", deadPort);
                int listenPort = ProxyServers.FreePort();
                new ClientConnector(m_Servers.OpenUrl, "dead", deadPort, listenPort, IPAddress.Loopback);
                using (var local = new TcpClient("127.0.0.1", listenPort))
                    Assert.Equal("", await ReadAtLeastAsync(local.GetStream(), 1));
            }
        }

        [Fact]
        public async Task DataSentJustBeforeACloseArrives()
        {
            // The greeter writes one 6-byte line and closes, so asking for 7 bytes returns only at
            // the close, and each pass checks that the data came before it.
            int greeter = EchoServer.Serve(async client =>
            {
                using (client)
                    await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HELLO\n"), 0, 6);
            });
            var notes = new List<string>();
            // The collector reads until the client closes and keeps what it got, so a note is
            // whole only if the close didn't overtake its data.
            int collector = EchoServer.Serve(async client =>
            {
                using (client)
                {
                    var note = await new StreamReader(client.GetStream()).ReadToEndAsync();
                    lock (notes)
                        notes.Add(note);
                }
            });
            using (new ServerConnector(m_Servers.OpenUrl, "greeter", greeter, "127.0.0.1"))
            using (new ServerConnector(m_Servers.OpenUrl, "collector", collector, "127.0.0.1"))
            {
                await PublishAsync("greeter", greeter);
                await PublishAsync("collector", collector);
                int greeterListen = ProxyServers.FreePort(), collectorListen = ProxyServers.FreePort();
                new ClientConnector(m_Servers.OpenUrl, "greeter", greeter, greeterListen, IPAddress.Loopback);
                new ClientConnector(m_Servers.OpenUrl, "collector", collector, collectorListen, IPAddress.Loopback);

                var expected = new List<string>();
                for (int i = 0; i < 20; i++)
                {
                    using (var local = new TcpClient("127.0.0.1", greeterListen))
                        Assert.Equal("HELLO\n", await ReadAtLeastAsync(local.GetStream(), 7));
                    expected.Add("note " + i + "\n");
                    using (var local = new TcpClient("127.0.0.1", collectorListen))
                        local.GetStream().Write(Encoding.ASCII.GetBytes(expected[i]), 0, expected[i].Length);
                }
                // Waits up to 30 s for all 20 notes; both lists are sorted because the connections
                // finish in no fixed order.
                for (int i = 0; i < 300 && notes.Count < 20; i++)
                    await Task.Delay(100);
                lock (notes)
                    Assert.Equal(expected.OrderBy(note => note), notes.OrderBy(note => note));
            }
        }

        [Fact]
        public async Task ProxySocketSendsAndReceives()
        {
            var echo = new EchoServer();
            using (new ServerConnector(m_Servers.OpenUrl, "socket", echo.Port, "127.0.0.1"))
            {
                await PublishAsync("socket", echo.Port);
                var socket = new ProxySocket(m_Servers.OpenUrl, "socket", echo.Port);
                var buffer = new byte[100];
                Assert.Equal(0, socket.Recv(buffer, 0, -1, 200));

                Assert.Equal(5, socket.Send(Encoding.ASCII.GetBytes("hello")));
                var received = new StringBuilder();
                while (received.Length < 5)
                {
                    int count = socket.Recv(buffer, 0, -1, 30000);
                    Assert.NotEqual(0, count);
                    received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                }
                Assert.Equal("hello", received.ToString());
                // BytesToSend counts data still queued for sending; it is 0 once the echo is back.
                Assert.Equal(0, socket.BytesToSend);

                // Data that came back before FlushInput is dropped.
                socket.Send(Encoding.ASCII.GetBytes("stale"));
                // Waits until "stale" has left the send queue, then 2 s more so its echo is likely
                // in the receive queue when FlushInput discards it.
                for (int i = 0; i < 300 && socket.BytesToSend > 0; i++)
                    Thread.Sleep(100);
                Thread.Sleep(2000);
                socket.FlushInput();
                Assert.Equal(0, socket.Recv(buffer, 0, -1, 200));

                // More than the receive queue holds comes back before it is read, and less than
                // both queues hold, so every send is taken.
                var data = new byte[60000];
                new Random(1).NextBytes(data);
                // Send may take only part when its queue is full, so the loop moves on by the
                // count returned and sleeps 10 ms between tries.
                for (int sent = 0; sent < data.Length; Thread.Sleep(10))
                    sent += socket.Send(data, sent, data.Length - sent);
                Thread.Sleep(2000);
                var echoed = new MemoryStream();
                int read;
                // Reading stops at all 60000 bytes or when Recv returns 0; comparing arrays checks
                // both order and content.
                while (echoed.Length < data.Length && (read = socket.Recv(buffer, 0, -1, 30000)) > 0)
                    echoed.Write(buffer, 0, read);
                Assert.Equal(data, echoed.ToArray());
                socket.Dispose();
                Assert.Throws<ObjectDisposedException>(() => socket.Recv(buffer));
            }

            // A socket that can't reach its target is disposed, and Recv says so at once.
            var watch = Stopwatch.StartNew();
            var nowhere = new ProxySocket(m_Servers.OpenUrl, "nobody", 1);
            Assert.Throws<ObjectDisposedException>(() => nowhere.Recv(new byte[10], 0, -1, 30000));
            // Finishing in under 20 s, below the 30000 given to Recv, shows the throw did not wait
            // out that timeout.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 20000);
        }

        [Fact]
        public async Task ASilentConnectionEndsAfterItsReceiveTimeout()
        {
            var closed = new TaskCompletionSource<int>();
            // The target records the result of its first read, where 0 means the connection was
            // closed without any data.
            int port = EchoServer.Serve(async client => closed.TrySetResult(await client.GetStream().ReadAsync(new byte[1], 0, 1)));
            var proxy = new TcpWebProxyClient(m_Servers.OpenUrl);
            var accept = proxy.AcceptAsync("silent", port);
            await PublishAsync("silent", port);
            var socketID = await proxy.ConnectAsync(new Listener() { Description = "silent", Port = port });
            // ShortTimeoutHandler joins the accepted socket ID to a new TCP connection to the
            // target, forwarding with a 500 ms receive timeout.
            await new ShortTimeoutHandler(m_Servers.OpenUrl, await accept, new TcpClient("127.0.0.1", port)).Start();

            // As the target never sends, the short timeout ends the forwarding and the target's
            // read returns 0 within 30 s.
            Assert.Same(closed.Task, await Task.WhenAny(closed.Task, Task.Delay(30000)));
            Assert.Equal(0, closed.Task.Result);
            // The connecting side then gets the close packet: null Data with a nonzero Sequence.
            var packet = await proxy.ReceiveAsync(socketID);
            Assert.Null(packet.Data);
            Assert.NotEqual(0u, packet.Sequence);
        }
    }
}
