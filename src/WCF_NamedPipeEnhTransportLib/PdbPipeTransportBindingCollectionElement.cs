/*
 * Lets configuration files declare named PdbPipeTransportBinding entries through its configuration
 * element.
 */
using System.ServiceModel.Configuration;

namespace WCF_NamedPipeEnhTransportLib
{
    public class PdbPipeTransportBindingCollectionElement : 
        StandardBindingCollectionElement<PdbPipeTransportBinding,
        PdbPipeTransportBindingConfigurationElement>
    {

    }
}
