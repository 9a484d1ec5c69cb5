/*
 * Hosts a small WCF service, Calculator, on the PdbPipeTransportBinding and calls it through
 * ChannelFactory clients in the same process. Each test takes a new PDB.pipe address with a GUID
 * in it, opens a ServiceHost there, makes calls and closes the host when done. The cases cover
 * request-reply and large calls, one-way calls, releasing pipes when clients and hosts close, the
 * received-message size limit, serving only clients from a given executable directory, and
 * building the binding by name from configuration.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

using WCF_NamedPipeEnhTransportLib;
using Xunit;

namespace Tests
{
    [ServiceContract]
    public interface ICalculator
    {
        [OperationContract]
        int Add(int a, int b);

        [OperationContract]
        string Greet(string name);

        [OperationContract(IsOneWay = true)]
        void Note(string text);
    }

    public class Calculator : ICalculator
    {
        public int Add(int a, int b) { return a + b; }
        public string Greet(string name) { return "Hello, " + name; }
        /// <summary>
        /// Sets a shared event so a test can see a one-way call reach the service, since the caller
        /// gets nothing back.
        /// </summary>
        public void Note(string text) { Noted.Set(); }
        /// <summary>
        /// Static because WCF creates Calculator instances itself; once set it stays set.
        /// </summary>
        public static ManualResetEventSlim Noted = new ManualResetEventSlim();
    }

    public class WcfTransportTests
    {
        static ServiceHost StartService(string address, string restrictClientsDir)
        {
            var host = new ServiceHost(typeof(Calculator));
            // A null restrictClientsDir serves any client, while a directory limits the clients
            // served, as OnlyClientsFromTheRestrictedDirectoryAreServed checks.
            host.AddServiceEndpoint(typeof(ICalculator), new PdbPipeTransportBinding(false, restrictClientsDir), address);
            host.Open();
            return host;
        }

        /// <summary>
        /// A client that gives up after 10 s, so a call left without its reply fails the test soon.
        /// </summary>
        static ChannelFactory<ICalculator> NewFactory(string address)
        {
            var factory = new ChannelFactory<ICalculator>(new PdbPipeTransportBinding(false), new EndpointAddress(address));
            factory.Endpoint.Binding.SendTimeout = TimeSpan.FromSeconds(10);
            return factory;
        }

        static string NewAddress()
        {
            // The GUID gives each test its own pipe address.
            return "PDB.pipe://localhost/calc-" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void ServiceAnswersCallsOverThePipe()
        {
            string address = NewAddress();
            var host = StartService(address, null);
            try
            {
                var factory = new ChannelFactory<ICalculator>(new PdbPipeTransportBinding(false), new EndpointAddress(address));
                var calculator = factory.CreateChannel();
                for (int i = 0; i < 5; i++)
                    Assert.Equal(i + 40, calculator.Add(i, 40));
                Assert.Equal("Hello, pipe", calculator.Greet("pipe"));
                // A 20000-character name makes a 20007-character reply, "Hello, " adding 7.
                Assert.Equal(new string('x', 20000).Length + 7, calculator.Greet(new string('x', 20000)).Length);
                factory.Close();
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void ClosedClientsFreeTheirPipesAndAClosedHostItsName()
        {
            string address = NewAddress();
            var host = StartService(address, null);
            // Twelve clients in a row each open and close a connection, so a pipe left unfreed
            // would make a later call fail or time out after 10 s.
            for (int i = 0; i < 12; i++)
            {
                var factory = NewFactory(address);
                Assert.Equal(i, factory.CreateChannel().Add(i, 0));
                factory.Close();
            }
            host.Close();

            var watch = Stopwatch.StartNew();
            // After the host closes, a call must fail with a CommunicationException in under 5 s,
            // well inside the 10 s SendTimeout, so the name is gone rather than left waiting.
            Assert.ThrowsAny<CommunicationException>(() => NewFactory(address).CreateChannel().Add(1, 2));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
        }

        [Fact]
        public void OneWayCallsDoNotWaitForAReply()
        {
            string address = NewAddress();
            var host = StartService(address, null);
            try
            {
                var factory = NewFactory(address);
                var calculator = factory.CreateChannel();
                var watch = Stopwatch.StartNew();
                // The one-way call returns without waiting for the service, so it ends within 5 s,
                // and the event then shows it arrived.
                calculator.Note("sent");
                Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
                Assert.True(Calculator.Noted.Wait(5000));
                // A two-way call on the same channel still works afterwards.
                Assert.Equal(3, calculator.Add(1, 2));
                factory.Close();
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void MessagesUpToTheAllowedSizePass()
        {
            var elements = new PdbPipeTransportBinding(false).CreateBindingElements();
            // Raising MaxReceivedMessageSize to 1 MiB lets the 100007-character reply through.
            elements.Find<PdbPipeTransportBindingElement>().MaxReceivedMessageSize = 1024 * 1024;
            // Cloned, as WCF clones binding elements when it builds a channel stack.
            var binding = new CustomBinding(elements.Select(element => element.Clone()));
            string address = NewAddress();
            var host = new ServiceHost(typeof(Calculator));
            host.AddServiceEndpoint(typeof(ICalculator), binding, address);
            host.Open();
            try
            {
                var factory = new ChannelFactory<ICalculator>(binding, new EndpointAddress(address));
                Assert.Equal(100007, factory.CreateChannel().Greet(new string('x', 100000)).Length);
                factory.Close();
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void OnlyClientsFromTheRestrictedDirectoryAreServed()
        {
            // The client is this test process, so allowing its executable's directory admits it,
            // and a directory that doesn't exist admits nobody.
            string clientDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string allowed = NewAddress(), refused = NewAddress();
            var allowedHost = StartService(allowed, clientDir);
            var refusedHost = StartService(refused, "/no/such/dir");
            try
            {
                var factory = new ChannelFactory<ICalculator>(new PdbPipeTransportBinding(false), new EndpointAddress(allowed));
                Assert.Equal(3, factory.CreateChannel().Add(1, 2));

                factory = new ChannelFactory<ICalculator>(new PdbPipeTransportBinding(false), new EndpointAddress(refused));
                // 20 s caps how long the refused call can wait before it fails.
                factory.Endpoint.Binding.SendTimeout = TimeSpan.FromSeconds(20);
                Assert.Throws<CommunicationException>(() => factory.CreateChannel().Add(1, 2));
            }
            finally
            {
                allowedHost.Close();
                refusedHost.Close();
            }
        }

        [Fact]
        public void BindingIsBuiltByNameFromTheConfiguration()
        {
            // Builds the binding from the section named ConfiguredPipe in the test's configuration
            // file; an unknown name throws ConfigurationErrorsException.
            var binding = new PdbPipeTransportBinding("ConfiguredPipe");
            Assert.Equal("PDB.pipe", binding.Scheme);
            Assert.NotNull(binding.CreateBindingElements().Find<PdbPipeTransportBindingElement>());
            Assert.Throws<ConfigurationErrorsException>(() => new PdbPipeTransportBinding("NoSuchBinding"));
        }
    }
}
