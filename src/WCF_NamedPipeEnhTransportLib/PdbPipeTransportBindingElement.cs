using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WCF_NamedPipeEnhTransportLib
{
    /// <summary>
    /// Transport element that builds the pipe request factory for clients and the reply listener
    /// for services.
    /// </summary>
    public class PdbPipeTransportBindingElement : TransportBindingElement
    {
        /// <summary>
        /// Passed only to the listener; the client factory ignores it.
        /// </summary>
        protected string m_RestrictClientsDir;                     // If non null is a string we enforce clients to be running out of a specific directory


        public PdbPipeTransportBindingElement(string restrictClientsDir)
        {
            m_RestrictClientsDir = restrictClientsDir;
        }

        public PdbPipeTransportBindingElement()
        {
            m_RestrictClientsDir = null;
        }

        /// <summary>
        /// Copy constructor used by Clone: the base copies the transport settings, such as
        /// MaxReceivedMessageSize; the restriction string is shared, which is fine because strings
        /// are immutable.
        /// </summary>
        public PdbPipeTransportBindingElement(PdbPipeTransportBindingElement other)
            : base(other)
        {
            m_RestrictClientsDir = other.m_RestrictClientsDir;
        }

        /// <summary>
        /// This is the protocol prefix for the URI that WCF will associate with this class
        /// </summary>
        public override string Scheme
        {
            get { return PdbPipeTransportBinding.m_Scheme; }
        }

        /// <summary>
        /// To create a clone of "this" which sadly involves a copy constructor
        /// </summary>
        /// <returns>A clone of "this" binding element</returns>
        public override BindingElement Clone()
        {
            // WCF clones binding elements while building stacks, so any new field must also be
            // copied in the copy constructor.
            return new PdbPipeTransportBindingElement(this);
        }

        /// <summary>
        /// To indicate whether the factory will construct a ChannelFactory instance of a certain type
        /// Basically an indication of are we the right type (client/server) as either
        /// the service can only host (IReplyChannel) and the client can only instantiate
        /// a ChannelFactory of type IRequestchannel 
        /// </summary>
        /// <typeparam name="TChannel">Channel instance being tested</typeparam>
        /// <param name="context">Available WCF framework services</param>
        /// <returns></returns>
        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            // Only request/reply is supported: clients get IRequestChannel, services get
            // IReplyChannel. Any other shape makes the Build methods throw.
            return typeof(TChannel) == typeof(IRequestChannel);
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IReplyChannel);
        }

        /// <summary>
        /// To actually build the service-model provided service for the client, the service-model will have
        /// collected binding elements etc to construct
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (!CanBuildChannelFactory<TChannel>(context))
            {
                throw new ArgumentException(string.Format("Unsupported channel type: {0}.", typeof(TChannel).Name));
            }

            // The double cast through object is needed because the factory's concrete type cannot
            // be cast straight to the generic interface at compile time.
            return (IChannelFactory<TChannel>)(object)new PdbPipeRequestChannelFactory(this, context);
        }

        /// <summary>
        /// This is the main routine responsible for building the service-side of the named pipe
        /// transport mechanism
        /// </summary>
        /// <typeparam name="TChannel"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (!this.CanBuildChannelListener<TChannel>(context))
            {
                throw new ArgumentException(string.Format("Unsupported channel type: {0}.", typeof(TChannel).Name));
            }

            // The directory restriction is applied only here, on the service side.
            return (IChannelListener<TChannel>)(object)new PdbPipeReplyChannelListener(this, context, m_RestrictClientsDir);
        }

    }
}
