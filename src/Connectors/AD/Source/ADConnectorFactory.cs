/*
 * Builds Active Directory connectors from connector factory information. A static constructor
 * creates one connector-information factory, and every instance of this class shares it.
 * CreateComponent indexes the schema fields by value name, ignoring case. It then finds the agent
 * key registered under a fixed agent name and parses the extended configuration XML through the
 * shared factory. All of these go to a new ADConnector. The properties return a fixed name and
 * resource-based text and image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Elmerio.Framework;
using Elmerio.Product.IdentityBroker;
using Elmerio.Framework.Collections;
using System.DirectoryServices.Protocols;
using System.Xml.Linq;

namespace Elmerio.Connectors.AD
{
  /// <summary>
  /// A <see cref="IConnectorFactory{TConnector,TConnectorInformation,TKey,TRespondableRequest,TEntity,TEntityKey}"/> component 
  /// which provides <see cref="IADConnector"/> instances.
  /// </summary>
  public class ADConnectorFactory : IADConnectorFactory
  {
    #region Constructors

    public ADConnectorFactory(IIdentityBrokerBranding branding)
    {
      if (branding == null) throw new ArgumentNullException("branding");
      _Branding = branding;
    }

    static ADConnectorFactory()
    {
      // A static constructor runs once, before first use of the type, so this parser is built only
      // once.
      ConnectorInformationFactory = new ADConnectorInformationFactory();
    }

    #endregion

    #region Methods

    /// <summary>
    /// See <see cref="PlugInFactoryBase{IConnector,IConnectorInformation}.CreateComponent"/>.
    /// </summary>
    /// <param name="factoryInformation"></param>
    /// <returns></returns>
    public IMultiKeyedConnector CreateComponent(IMultiKeyedConnectorFactoryInformation factoryInformation)
    {
      var fields = from field in factoryInformation.Schema.Values
                   select new
                   {
                     field.FieldName,
                     field
                   };

      // LDAP attribute names are case-insensitive, so "mail" and "Mail" must resolve to the same
      // schema field.
      Dictionary<string, IEntitySchemaFieldDefinition> ldapAttributes = new Dictionary<string, IEntitySchemaFieldDefinition>(StringComparer.InvariantCultureIgnoreCase);

      // Dictionary.Add throws ArgumentException on duplicates, so two fields named "cn" and "CN"
      // fail connector creation.
      Visitor.Visit(fields, a => ldapAttributes.Add(a.FieldName.ValueName, a.field));

      Guid agentInformationKey;

      // Without an agent under this name, creation stops with a configuration error naming the
      // connector, before its configuration is parsed.
      if (!factoryInformation.Agents.TryGetValue("Elmerio.Agent.AD", out agentInformationKey))
      {
        throw new ElmerioConfigurationException(string.Format( ADConnectorResources.AgentMissingTemplate, factoryInformation.DisplayName, factoryInformation.ConnectorId));
      }
    
      var connectorInformation = ConnectorInformationFactory.CreateComponent(factoryInformation.ExtendedConfiguration);

      return new ADConnector(factoryInformation.Schema, factoryInformation.Key, factoryInformation.EntityRepositoryFactory, agentInformationKey, factoryInformation.AgentRepository, connectorInformation, ldapAttributes);
    }

    #endregion

    #region Properties

    /// <summary>
    /// See <see cref="ProductComponentBase.Name"/>.
    /// </summary>
    public String Name
    {
      get
      {
        // This must equal the repository name that ADConnectorPlugIn looks up when it adds the
        // schema provider.
        return "Elmerio.Connector.AD";
      }
    }

    public string DisplayName
    {
      get
      {
        return ADConnectorResources.ADConnectorDisplayName;
      }
    }

    public string Description
    {
      get
      {
        return ADConnectorResources.ADConnectorDescription;
      }
    }

    public Image DefaultImage
    {
      get
      {
        return ADConnectorResources.Directory_256;
      }
    }

    #endregion

    #region Fields

    private readonly IIdentityBrokerBranding _Branding;

    private static readonly IPlugInFactory<IADConnectorInformation, XElement> ConnectorInformationFactory;
    #endregion
  }
}
