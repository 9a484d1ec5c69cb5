/*
 * Data-contract structs, one for each ITcpWebProxy operation that takes arguments, whose fields
 * match that operation's parameters in name and type, letting each call's inputs serialize as one
 * object.
 */
using System;
using System.Runtime.Serialization;

namespace TcpWebProxy_API
{
    [DataContract]
    public struct TestConnectionAsyncInputParameters
    {
        [DataMember] public string token;
    }

    [DataContract]
    public struct AcceptAsyncInputParameters
    {
        [DataMember] public string description;
        [DataMember] public int port;
    }

    [DataContract]
    public struct ConnectAsyncInputParameters
    {
        [DataMember]
        public TcpWebProxy_Interface.Listener listener;
    }

    [DataContract]
    public struct CloseAsyncInputParameters
    {
        [DataMember]
        public Guid socketID;
    }

    [DataContract]
    public struct ReceiveAsyncInputParameters
    {
        [DataMember]
        public Guid socketID;
    }

    [DataContract]
    public struct SendAsyncInputParameters
    {
        [DataMember]
        public Guid socketID;
        [DataMember]
        public byte[] data;
    }
}
