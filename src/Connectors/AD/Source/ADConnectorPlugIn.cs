using System;
using System.Xml.Linq;

using Elmerio.Framework;
using Elmerio.Product.IdentityBroker;
using Elmerio.Connectors.AD;
using Elmerio.Framework.Collections;

namespace Elmerio.Connectors.AD
{
  /// <summary>
  /// Construction registers the AD agent factory, the connector factory, the schema provider and
  /// the "CheckADUserExists" method plug-in. The lifecycle methods add nothing.
  /// </summary>
  public class ADConnectorPlugIn : IElmerioEnginePlugIn
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ADConnectorPlugIn"/> class.
    /// </summary>
    /// <param name="agentEngine">The <see cref="IAgentEngine"/> component to use.</param>
    /// <param name="connectorEngine">The <see cref="IConnectorEngine"/> component to use.</param>
    /// <param name="branding"></param>
    /// <param name="plugInEngine"></param>
    /// <exception cref="ArgumentNullException">
    ///   <para>If <paramref name="agentEngine"/> is <c>null</c>.</para>
    ///   <para>If <paramref name="connectorEngine"/> is <c>null</c>.</para>
    /// </exception>
    public ADConnectorPlugIn(IAgentEngine agentEngine, IConnectorEngine connectorEngine, IIdentityBrokerBranding branding, IPlugInEngine plugInEngine)
    {
      if (agentEngine == null) throw new ArgumentNullException("agentEngine");
      if (connectorEngine == null) throw new ArgumentNullException("connectorEngine");

      ADAgentFactory agentFactory = new ADAgentFactory();
      // A null branding makes this constructor throw ArgumentNullException before anything is
      // added to the engines.
      ADConnectorFactory connectorFactory = new ADConnectorFactory(branding);

      agentEngine.AddAgentFactory(agentFactory);
      // The connector factory is added before its component repository is fetched below.
      connectorEngine.AddConnectorFactory(connectorFactory);

      // This uses the same name that ADConnectorFactory.Name returns.
      IConnectorComponentRepository ADConnectorRepository = connectorEngine.ComponentRepository("Elmerio.Connector.AD");

      ADConnectorRepository.AddSchemaProvider( new ADConnectorSchemaProvider() );

      // Each request builds a new ADAgentCollector over the captured agent engine, so no collector
      // state survives between calls.
      plugInEngine.RegisterPlugIn(new MethodPlugIn<XElement, XElement>("CheckADUserExists", (request) => new ADAgentCollector(agentEngine).CheckUserExists(request)));
    }

    #endregion

    #region Methods

    /// <summary>
    /// See <see cref="IDisposable.Dispose"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// There is nothing to dispose.
    /// </para>
    /// </remarks>
    public void Dispose()
    {
      // Do nothing.
    }

    /// <summary>
    /// See <see cref="IPlugInFactory{TPlugIn,TPlugInFactoryInformation}.Initialize"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// There is nothing to initialize.
    /// </para>
    /// </remarks>
    public void Initialize()
    {
      // Do nothing.
    }

    /// <summary>
    /// See <see cref="IPlugIn.Start"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// There is nothing to start.
    /// </para>
    /// </remarks>
    public void Start()
    {
      // Do nothing.
    }

    /// <summary>
    /// See <see cref="IPlugIn.Stop"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// There is nothing to stop.
    /// </para>
    /// </remarks>
    public void Stop()
    {
      // Do nothing.
    }

    #endregion
  }
}
