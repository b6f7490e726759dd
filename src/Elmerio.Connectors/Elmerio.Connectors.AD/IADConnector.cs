using Elmerio.Product.IdentityBroker;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// A connector to Microsoft Active Directory.
    /// </summary>
    public interface IADConnector : IMultiKeyedConnector
    {
    }
}
