// The host's part, done as Elmerio Identity Broker would with its stand-in (stubs/): loads the AD plug-in,
// adds an AD agent from settings (environment variables, defaulting to the test domain of scripts/samba-ad.sh),
// makes a connector with the Schema.AD.User schema (objectGUID as key) and prints what a full import reads.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Elmerio.Connectors.AD;
using Elmerio.Framework;
using Elmerio.Framework.ObjectModel;
using Elmerio.Framework.Service.Shared;
using Elmerio.Framework.StoredValues;
using Elmerio.Product.IdentityBroker;

// Only an unset variable, for which GetEnvironmentVariable returns null, falls back to the
// default; a variable that is set to an empty string is passed on as it is.
static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

// The agent and connector engines are kept in variables because later steps call them directly
// (AddAgent, Repository, GetSchemaProvider, GetConnectorFactory), while the plug-in engine is
// reached only through the dictionary.
var agentEngine = new AgentEngine();
var connectorEngine = new ConnectorEngine();
var plugIns = new Dictionary<IElmerioEnginePlugInKey, IElmerioEnginePlugIn>
{
    { SingletonBase<AgentEnginePlugInKey, AgentEnginePlugInKey>.Instance, agentEngine },
    { SingletonBase<ConnectorEnginePlugInKey, ConnectorEnginePlugInKey>.Instance, connectorEngine },
    { SingletonBase<PlugInEnginePlugInKey, PlugInEnginePlugInKey>.Instance, new PlugInEngine() },
};
// The returned component is not kept; the plug-in gets the engines in plugIns, and every lookup
// below by "Elmerio.Agent.AD" or "Elmerio.Connector.AD" comes after this call.
new ADConnectorPlugInFactory().CreateComponent(new ElmerioEnginePlugInFactoryInformation<IIdentityBrokerBranding>(plugIns, new IdentityBrokerBranding()));

// These attributes are the ones ADAgentFactory.CreateComponent reads, and "Elmerio.Agent.AD" is
// its Name; port and ssl are cast to int and bool there, so an AD_PORT that is not a number fails
// at that cast.
Guid agentId = agentEngine.AddAgent("Elmerio.Agent.AD", new XElement(
    "ADAgent",
    new XAttribute("server", Setting("AD_SERVER", "localhost")),
    new XAttribute("port", Setting("AD_PORT", "636")),
    new XAttribute("ssl", "true"),
    new XAttribute("user", Setting("AD_USER", "Administrator@elmerio.test")),
    new XAttribute("password", Setting("AD_PASSWORD", "Elmerio-Test-1"))));

// The element has no largeAttributes, so ADConnectorInformationFactory gives an empty
// LargeAttributes; its pageSize of "100" goes through an int cast.
var information = new ConnectorFactoryInformation
{
    DisplayName = "AD users",
    AgentRepository = agentEngine.Repository,
    Agents = { { "Elmerio.Agent.AD", agentId } },
    ExtendedConfiguration = new XElement(
        "ADConnector",
        new XAttribute("objectContainer", Setting("AD_CONTAINER", "DC=elmerio,DC=test")),
        new XAttribute("filter", "(objectCategory=person)"),
        new XAttribute("primaryObjectClass", "user"),
        new XAttribute("pageSize", "100")),
};
// The schema is built from information before Schema and Key are set, and objectGUID is made the
// key before SchemaKey is read two lines below.
IEntitySchemaConfiguration schema = connectorEngine.GetSchemaProvider("Elmerio.Connector.AD", "Schema.AD.User").GetSchema(information);
((IEntitySchemaFieldDefinitionConfiguration)schema["objectGUID"]).SetKey();
information.Schema = schema;
information.Key = schema.SchemaKey;

using IMultiKeyedConnector connector = connectorEngine.GetConnectorFactory("Elmerio.Connector.AD").CreateComponent(information);
// An empty stored-value collection and a default cancellation token are passed for this full read.
foreach (IConnectorEntity entity in await connector.GetAllEntitiesAsync(new StoredValueCollection(), default))
{
    // Each entity prints as one line of name=value pairs separated by two spaces.
    Console.WriteLine(string.Join("  ", Array.ConvertAll(
        new[] { "dn", "sAMAccountName", "objectGUID", "objectSid", "createTimeStamp", "pwdLastSet" },
        name => $"{name}={entity.GetValueOrDefault<IValue>(name)}")));
}
