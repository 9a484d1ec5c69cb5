using System;
using System.Configuration;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;
using System.Globalization;

namespace WCF_NamedPipeEnhTransportLib
{
    /// <summary>
    /// Configuration element for a named PdbPipeTransportBinding entry
    /// </summary>
    public class PdbPipeTransportBindingConfigurationElement : StandardBindingElement 
    {
        /// <summary>
        /// Tells the configuration system which binding type a named entry creates.
        /// </summary>
        protected override Type BindingElementType
        {
            get { return typeof(PdbPipeTransportBinding); }
        }

        /// <summary>
        /// To apply configuration element properties to the binding element (overrides base CE)
        /// And may throw ArgumentException
        /// </summary>
        /// <param name="binding"></param>
        protected override void OnApplyConfiguration(Binding binding)
        {
            // Ensure binding reference argument is non-null

            if (binding == null)
            {
                // Only the exact type is accepted, so a subclass of PdbPipeTransportBinding is
                // rejected too. No properties are copied; this only validates the binding.
                throw new ArgumentNullException("binding");
            }

            // Check is the binding in this section is the same type as "this" binding element
            if (binding.GetType() != typeof(PdbPipeTransportBinding))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "Invalid type for binding. Expected type: {0}. Type passed in: {1}.", (typeof(PdbPipeTransportBinding)).AssemblyQualifiedName, binding.GetType().AssemblyQualifiedName));
            }
        }


    }
}
