/*
 * Task-based WCF service contract for relaying TCP: AcceptAsync and ConnectAsync each return a
 * Guid, GetListenersAsync lists Listener records, and send, receive and close calls address a
 * socket by its Guid.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace TcpWebProxy_Interface
{
    [ServiceContract]
    public interface ITcpWebProxy : IDisposable
    {
        [OperationContract]
        Task<string> TestConnectionAsync(string token);

        [OperationContract]
        Task<Guid> AcceptAsync(string description, int port);

        [OperationContract]
        Task<Listener[]> GetListenersAsync();

        [OperationContract]
        Task<Guid> ConnectAsync(Listener listener);

        [OperationContract]
        Task CloseAsync(Guid socketID);

        [OperationContract]
        Task<Packet> ReceiveAsync(Guid socketID);

        [OperationContract]
        Task SendAsync(Guid socketID, byte[] data);
    }
}
