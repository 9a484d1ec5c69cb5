using System.Linq;
using System.ServiceModel.Channels;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Configuration;

namespace WCF_NamedPipeEnhTransportLib
{
    /// <summary>
    /// This class implements a binding that uses the enhanced
    /// named pipe transport implementation.
    /// </summary>
    public class PdbPipeTransportBinding : System.ServiceModel.Channels.Binding
    {
        /// <summary>
        /// The URI scheme used by the PdbPipeTransportBinding
        /// </summary>
        public static readonly string m_Scheme = "PDB.pipe";
        private readonly BindingElementCollection m_Elements;

        /// <summary>
        /// Base constructor that relies on BindingElementCollection
        /// </summary>
        /// <param name="bSession">Component session mode</param>
        /// <param name="restrictClientsDir">
        /// Optional directory sub-string that new connections must
        /// contain
        /// </param>
        public PdbPipeTransportBinding(bool bSession,string restrictClientsDir)
            : base()
        {
            // The element order is fixed: optional reliable session first, then the encoder, then
            // the transport last, since the channel stack is built from the top down and the
            // transport element must be at the bottom.
            m_Elements = new BindingElementCollection();

            // Without a session the binding carries only encoder and transport, so messages are
            // plain request/reply with no ordering or retry guarantees.
            if (bSession)
            {
                var rsbe = new ReliableSessionBindingElement();

                // Flow control stays off and delivery stays ordered, so messages reach the service
                // in the order they were sent.
                rsbe.FlowControlEnabled = false;
                rsbe.Ordered = true;
                rsbe.ReliableMessagingVersion = ReliableMessagingVersion.WSReliableMessagingFebruary2005;
                m_Elements.Add(rsbe);
            }

            var textBindingElement = new TextMessageEncodingBindingElement();

            // The encoder uses SOAP 1.2 with WS-Addressing 1.0; client and service must both build
            // the binding this way for messages to match.
            textBindingElement.MessageVersion = MessageVersion.Soap12WSAddressing10 ;
            m_Elements.Add(textBindingElement);
            // A null restrictClientsDir turns off the client directory check on the listener side.
            m_Elements.Add(new PdbPipeTransportBindingElement(restrictClientsDir));
        }

        /// <summary>
        /// First user relevant constructor
        /// </summary>
        /// <param name="bSession">Component session mode</param>
        public PdbPipeTransportBinding(bool bSession)
            : this(bSession, null)
        {

        }

        /// <summary>
        /// Second user relevant constructor, with defaulted parameters
        /// </summary>
        public PdbPipeTransportBinding()
            : this(true)
        {

        }

        /// <summary>
        /// Constructor for when we expect this binding to be used on both the client and
        /// service sides because we want a unique name so that the client can
        /// identify us when processing its configuration file
        /// </summary>
        /// <param name="configurationName">Unique name to identify the binding</param>
        public PdbPipeTransportBinding(string configurationName)
            : this()
        {
            // When this binding is instantiated by the config file, the framework will read the
            // name attribute from the XML and pass it to this constructor. The code below
            // accesses the value of the PdbPipeTransportBinding configuration element in the
            // config file and applies it to the currently instantiated binding element.            
            var section = (PdbPipeTransportBindingCollectionElement)((BindingsSection)ConfigurationManager.GetSection(@"system.serviceModel/bindings"))["PdbPipeTransportBinding"];
            // The lookup is by name; a missing entry gives null here rather than an exception, so
            // it is checked explicitly below.
            PdbPipeTransportBindingConfigurationElement element = section.Bindings[configurationName];
            if (element == null)
            {
                throw new ConfigurationErrorsException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "There is no binding named {0} at {1}.", configurationName, section.BindingName));
            }

            // This runs after the default constructor, so a session is always on for
            // config-created bindings before the element is applied.
            element.ApplyConfiguration(this);
        }

        /// <summary>
        /// A fresh clone is returned on every call, so changes made by the caller never reach
        /// m_Elements.
        /// </summary>
        public override BindingElementCollection CreateBindingElements()
        {
            // copy the collection of binding elements
            // so both the caller and binding may modify
            // the collection without affecting the other

            return m_Elements.Clone();
        }

        /// <summary>
        /// This must match the transport element's Scheme so endpoint addresses resolve to this
        /// binding.
        /// </summary>
        public override string Scheme
        {
            get { return m_Scheme; }
        }
    }
}
