using System.Collections.Generic;

using Elmerio.Framework;
using Elmerio.Product.IdentityBroker;
using Elmerio.Connectors.AD;
using Elmerio.Framework.Service.Client;
using Elmerio.Framework.Service.Shared;
using Elmerio.Framework.ObjectModel;
using Elmerio.Framework.Collections;
using Elmerio.Framework.Messaging;

namespace Elmerio.Connectors.AD
{
  /// <summary>
  /// An <see cref="IDependencyPlugInFactory{TPlugIn,TPlugInFactoryInformation,TDependency}"/> implementation for the <see cref="ADConnectorPlugIn"/> plug-in.
  /// </summary>
  /// <seealso cref="ADConnectorPlugIn"/>
  [ElmerioServicePlugIn("Elmerio.Connector.AD")]
  public class ADConnectorPlugInFactory : IElmerioEnginePlugInFactory<IIdentityBrokerBranding>
  {
    #region Methods

    /// <summary>
    /// See <see cref="PlugInFactoryBase{TPlugIn,TPlugInFactoryInformation}.CreateComponent"/>.
    /// </summary>
    /// <param name="factoryInformation"></param>
    /// <returns></returns>
    public IElmerioEnginePlugIn CreateComponent(IElmerioEnginePlugInFactoryInformation<IIdentityBrokerBranding> factoryInformation)
    {
      // All three engine accessors read from this one dictionary. It is expected to hold the
      // engines listed in Dependencies.
      IDictionary<IElmerioEnginePlugInKey, IElmerioEnginePlugIn> plugIns = factoryInformation.PlugIns;

      IIdentityBrokerBranding branding = factoryInformation.Branding;

      Elmerio.Product.IdentityBroker.IAgentEngine agentEngine = new AgentEngineAccessor(plugIns);

      IConnectorEngine connectorEngine = new ConnectorEngineAccessor(plugIns);

      IPlugInEngine pluginEngine = new PlugInEngineAccessor(plugIns);

      // Branding is passed on unchecked here. ADConnectorFactory rejects a null value when the
      // plug-in is constructed.
      return new ADConnectorPlugIn(agentEngine, connectorEngine, branding, pluginEngine);
    }
    #endregion

    #region Properties

    /// <summary>
    /// See <see cref="IPlugInFactory{TPlugIn,TPlugInFactoryInformation}.Dependencies"/>.
    /// </summary>
    public IEnumerable<IElmerioEnginePlugInKey> Dependencies
    {
      get
      {
        // These are the agent, connector and plug-in engines that CreateComponent reaches through
        // its accessors. A new array is returned on every read.
        return new IElmerioEnginePlugInKey[] { SingletonBase<AgentEnginePlugInKey, AgentEnginePlugInKey>.Instance, SingletonBase<ConnectorEnginePlugInKey, ConnectorEnginePlugInKey>.Instance, SingletonBase<PlugInEnginePlugInKey, PlugInEnginePlugInKey>.Instance };
      }
    }

    /// <summary>
    /// See <see cref="PlugInFactoryBase{TPlugIn,TPlugInFactoryInformation}.PlugInKey"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The value associated with this member cannot be <c>null</c>.
    /// </para>
    /// </remarks>
    public IElmerioEnginePlugInKey PlugInKey
    {
      get
      {
        // Every read returns the same singleton key instance.
        return SingletonBase<ADConnectorPlugInEngineKey, ADConnectorPlugInEngineKey>.Instance;
      }
    }

    /// <summary>
    /// See <see cref="IElmerioEnginePlugInFactory.PlugInVersion"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The value associated with this member cannot be <c>null</c>.
    /// </para>
    /// </remarks>
    public IPlugInVersion PlugInVersion
    {
      get
      {
        // Every read creates a new version object built from this factory.
        return new CurrentVersion(this);
      }
    }
    #endregion
  }
}
