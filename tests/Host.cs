// The host's part for the tests, through the Identity Broker stand-in: the engines with the AD plug-in loaded,
// an AD agent on the test domain of scripts/samba-ad.sh, and an OU of the run's own, reached directly for set-up and checks.
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Xml.Linq;
using Elmerio.Connectors.AD;
using Elmerio.Framework;
using Elmerio.Framework.ObjectModel;
using Elmerio.Framework.Service.Shared;
using Elmerio.Product.IdentityBroker;
using ValueType = Elmerio.Framework.ValueType;

/// <summary>
/// Created once per test class by xUnit: its constructor loads the plug-in into the three engines,
/// registers one AD agent and creates RunOU; the static helpers open their own LDAP connections,
/// separate from the agent, for set-up and checks.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Used as the parent of RunOU and as the rootDN of CheckADUserExists requests.
    /// </summary>
    public const string Domain = "DC=elmerio,DC=test";

    public readonly AgentEngine Agents = new AgentEngine();

    public readonly ConnectorEngine Connectors = new ConnectorEngine();

    public readonly PlugInEngine PlugIns = new PlugInEngine();

    public readonly ADConnectorPlugInFactory Factory = new ADConnectorPlugInFactory();

    public readonly Guid AgentId;

    /// <summary>
    /// A field initializer, so it is set before the constructor body sends its AddRequest; the
    /// unique name keeps separate runs from sharing entries.
    /// </summary>
    public readonly string RunOU = $"OU={Unique("run")},{Domain}";

    public Host()
    {
        // Maps each engine's singleton key to the engine, so the plug-in factory can find the
        // engine it registers into.
        var plugIns = new Dictionary<IElmerioEnginePlugInKey, IElmerioEnginePlugIn>
        {
            { SingletonBase<AgentEnginePlugInKey, AgentEnginePlugInKey>.Instance, Agents },
            { SingletonBase<ConnectorEnginePlugInKey, ConnectorEnginePlugInKey>.Instance, Connectors },
            { SingletonBase<PlugInEnginePlugInKey, PlugInEnginePlugInKey>.Instance, PlugIns },
        };
        // Called only for the registrations it makes, which the first test asserts: factories, a
        // schema provider and the CheckADUserExists method.
        Factory.CreateComponent(new ElmerioEnginePlugInFactoryInformation<IIdentityBrokerBranding>(plugIns, new IdentityBrokerBranding()));
        // The agent connects over LDAPS on port 636 as the domain administrator, the same account
        // that Send uses by default.
        AgentId = Agents.AddAgent("Elmerio.Agent.AD", new XElement(
            "ADAgent", new XAttribute("server", "localhost"), new XAttribute("port", 636), new XAttribute("ssl", true),
            new XAttribute("user", "Administrator@elmerio.test"), new XAttribute("password", "Elmerio-Test-1")));
        // If the directory cannot be reached or the add fails, the constructor throws, and every
        // test in the class fails with it.
        Send(new AddRequest(RunOU, "organizationalUnit"));
    }

    /// <summary>
    /// Looked up from the engine on each access, not cached.
    /// </summary>
    public IMultiKeyedConnectorFactory ConnectorFactory => Connectors.GetConnectorFactory("Elmerio.Connector.AD");

    /// <summary>
    /// Pads the prefix with hex digits from a new GUID to 16 characters in total, so Unique("run")
    /// gives run plus 13 digits; a prefix longer than 16 makes Substring throw.
    /// </summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 16 - prefix.Length);

    /// <summary>
    /// Opens and disposes a fresh connection for each request; passing another user and password
    /// lets a test prove that a password works, because the first request binds, and a failed bind
    /// throws.
    /// </summary>
    public static DirectoryResponse Send(DirectoryRequest request, string user = "Administrator@elmerio.test", string password = "Elmerio-Test-1")
    {
        using var connection = new LdapConnection(new LdapDirectoryIdentifier("localhost", 636), new NetworkCredential(user, password), AuthType.Basic);
        connection.SessionOptions.ProtocolVersion = 3;
        connection.SessionOptions.SecureSocketLayer = true;
        // A request whose result is not success throws DirectoryOperationException instead of
        // returning.
        return connection.SendRequest(request);
    }

    /// <summary>
    /// Reads the single entry at the DN itself with only the named attributes; a DN that does not
    /// exist makes the search throw.
    /// </summary>
    public static SearchResultEntry Read(string dn, params string[] attributes) =>
        ((SearchResponse)Send(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attributes))).Entries[0];

    public string CreateOU()
    {
        // Each test works in a new OU under RunOU, so its searches and imports do not see other
        // tests' entries.
        string dn = $"OU={Unique("ou")},{RunOU}";
        Send(new AddRequest(dn, "organizationalUnit"));
        return dn;
    }

    public static string AddUser(string ou, string name, params DirectoryAttribute[] attributes)
    {
        // The CN and the sAMAccountName are both the given name; the extra attributes follow, and
        // the return value is the new entry's DN.
        var request = new AddRequest($"CN={name},{ou}", "user");
        request.Attributes.Add(new DirectoryAttribute("sAMAccountName", name));
        request.Attributes.AddRange(attributes);
        Send(request);
        return request.DistinguishedName;
    }

    /// <summary>A connector's settings on the container: the user schema with objectGUID as key, accountExpires, a multi-valued userAccountControl, memberOf as a large attribute and unicodePwd.</summary>
    public ConnectorFactoryInformation Configure(string container)
    {
        // The filter limits imports to person objects, so groups are skipped; a page size of 2
        // makes three entries span two pages. The agent entry here is the one the factory test
        // removes to force its configuration error.
        var information = new ConnectorFactoryInformation
        {
            DisplayName = "AD test",
            AgentRepository = Agents.Repository,
            Agents = { { "Elmerio.Agent.AD", AgentId } },
            ExtendedConfiguration = new XElement(
                "ADConnector", new XAttribute("objectContainer", container), new XAttribute("filter", "(objectCategory=person)"),
                new XAttribute("primaryObjectClass", "user"), new XAttribute("pageSize", 2), new XAttribute("largeAttributes", "memberOf")),
        };
        // Starts from the provider's default user schema and adjusts it; the fields below are the
        // ones the tests read and write.
        IEntitySchemaConfiguration schema = Connectors.GetSchemaProvider("Elmerio.Connector.AD", "Schema.AD.User").GetSchema(information);
        ((IEntitySchemaFieldDefinitionConfiguration)schema["objectGUID"]).SetKey();
        // Replaces the default definition, so the flags are handled as a list of names instead of
        // a single value.
        schema["userAccountControl"] = information.SchemaConfigurationUtility.GenerateFieldDefinition(ValueType.String | ValueType.MultiValue, "userAccountControl");
        schema.Add("accountExpires", information.SchemaConfigurationUtility.GenerateFieldDefinition(ValueType.Date, "accountExpires"));
        schema.Add("memberOf", information.SchemaConfigurationUtility.GenerateFieldDefinition(ValueType.String | ValueType.MultiValue, "memberOf"));
        schema.Add("unicodePwd", information.SchemaConfigurationUtility.GenerateFieldDefinition(ValueType.String, "unicodePwd"));
        information.Schema = schema;
        // Set only after the key is chosen, so the key is objectGUID.
        information.Key = schema.SchemaKey;
        return information;
    }

    /// <summary>
    /// Each call builds a new connector; the ones made from one information share its repository
    /// and schema.
    /// </summary>
    public IMultiKeyedConnector CreateConnector(ConnectorFactoryInformation information) => ConnectorFactory.CreateComponent(information);
}
