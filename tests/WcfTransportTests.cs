using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;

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
    }

    public class Calculator : ICalculator
    {
        public int Add(int a, int b) { return a + b; }
        public string Greet(string name) { return "Hello, " + name; }
    }

    public class WcfTransportTests
    {
        static ServiceHost StartService(string address, string restrictClientsDir)
        {
            var host = new ServiceHost(typeof(Calculator));
            host.AddServiceEndpoint(typeof(ICalculator), new PdbPipeTransportBinding(false, restrictClientsDir), address);
            host.Open();
            return host;
        }

        static string NewAddress()
        {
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
                Assert.Equal(new string('x', 20000).Length + 7, calculator.Greet(new string('x', 20000)).Length);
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
            string clientDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string allowed = NewAddress(), refused = NewAddress();
            var allowedHost = StartService(allowed, clientDir);
            var refusedHost = StartService(refused, "/no/such/dir");
            try
            {
                var factory = new ChannelFactory<ICalculator>(new PdbPipeTransportBinding(false), new EndpointAddress(allowed));
                Assert.Equal(3, factory.CreateChannel().Add(1, 2));

                factory = new ChannelFactory<ICalculator>(new PdbPipeTransportBinding(false), new EndpointAddress(refused));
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
            var binding = new PdbPipeTransportBinding("ConfiguredPipe");
            Assert.Equal("PDB.pipe", binding.Scheme);
            Assert.NotNull(binding.CreateBindingElements().Find<PdbPipeTransportBindingElement>());
            Assert.Throws<ConfigurationErrorsException>(() => new PdbPipeTransportBinding("NoSuchBinding"));
        }
    }
}
