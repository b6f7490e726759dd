using System.Drawing;
using Elmerio.Product.IdentityBroker;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// A factory of <see cref="IADConnector"/> instances.
    /// </summary>
    public interface IADConnectorFactory : IMultiKeyedConnectorFactory
    {
        Image DefaultImage { get; }
    }
}
