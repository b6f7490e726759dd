/*
 * Identifies the AD connector plug-in. The factory obtains it as a singleton, and Name returns a
 * fixed display string.
 */
using Elmerio.Framework;
using Elmerio.Framework.Service.Shared;
using Elmerio.Product.IdentityBroker;
using Elmerio.Connectors.AD;
using Elmerio.Framework.Collections;

namespace Elmerio.Connectors.AD
{
  public class ADConnectorPlugInEngineKey : ElmerioEnginePlugInKeyBase<ADConnectorPlugInEngineKey>
  {
    public override string Name
    {
      get
      {
        return "Microsoft Active Directory";
      }
    }
  }
}
