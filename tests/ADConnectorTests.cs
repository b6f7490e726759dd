/*
 * Runs the AD connector plug-in end to end against a live directory. Each test gets its own OU
 * from the shared Host fixture, seeds entries there over LDAP, builds a connector from
 * Host.Configure, then checks the results both through the connector's entities and by reading the
 * directory back. Imports and polls keep their USN watermark in the StoredValueCollection they are
 * given, so a poll only makes sense after an import on the same collection. The write tests put a
 * failing entity next to a good one and check each outcome in SaveResults, which shows that one
 * failure does not stop the batch.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Elmerio.Connectors.AD;
using Elmerio.Framework;
using Elmerio.Framework.Collections;
using Elmerio.Framework.StoredValues;
using Elmerio.Product.IdentityBroker;
using Xunit;
using ValueType = Elmerio.Framework.ValueType;

/// <summary>
/// xUnit builds one Host for the whole class, so every test shares its agent, its engines and its
/// RunOU, and each test separates its data with its own OU.
/// </summary>
public class ADConnectorTests : IClassFixture<Host>
{
    /// <summary>
    /// Used both as a DateValue and, as ticks since ADConstants.AccountExpiresEpoch, as the raw
    /// accountExpires string, so the two forms can be compared.
    /// </summary>
    private static readonly DateTime Expiry = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private readonly Host _Host;

    public ADConnectorTests(Host host)
    {
        _Host = host;
    }

    [Fact]
    public void LoadingThePlugInRegistersItsFactoriesSchemaProviderAndMethod()
    {
        Assert.Equal("Microsoft Active Directory", _Host.Factory.PlugInKey.Name);
        Assert.IsType<ADAgent>(_Host.Agents.GetAgent<object>(_Host.AgentId));
        Assert.IsType<ADConnectorFactory>(_Host.ConnectorFactory);
        Assert.IsType<ADConnectorSchemaProvider>(_Host.Connectors.GetSchemaProvider("Elmerio.Connector.AD", "Schema.AD.User"));
        // Guest is only a name to ask about; this line checks just that the registered method
        // answers at all.
        Assert.NotNull(_Host.PlugIns.Call<XElement, XElement>("CheckADUserExists", Request("Guest")));
    }

    [Fact]
    public void ConnectorFactoryDescribesItselfAndRefusesAConnectorWithoutAnADAgent()
    {
        var factory = (IADConnectorFactory)_Host.ConnectorFactory;
        Assert.Equal("Microsoft Active Directory", factory.DisplayName);
        Assert.Contains("Active Directory", factory.Description);
        Assert.Equal(new System.Drawing.Size(256, 256), factory.DefaultImage.Size);

        ConnectorFactoryInformation information = _Host.Configure(_Host.RunOU);
        Assert.IsAssignableFrom<IADConnector>(_Host.CreateConnector(information));
        // With its only agent removed, the same information must be refused; 'AD test' in the
        // expected message is the DisplayName that Configure sets.
        information.Agents.Clear();
        var error = Assert.Throws<ElmerioConfigurationException>(() => _Host.CreateConnector(information));
        Assert.Contains($"'AD test' ({information.ConnectorId})", error.Message);
    }

    [Fact]
    public void UserSchemaHoldsTheADUserFields()
    {
        var provider = (ADConnectorSchemaProvider)_Host.Connectors.GetSchemaProvider("Elmerio.Connector.AD", "Schema.AD.User");
        // The schema comes from a blank ConnectorFactoryInformation, so the counts and flags below
        // are the provider's defaults, before any changes Configure makes.
        var fields = provider.GetSchema(new ConnectorFactoryInformation()).Values.Cast<IEntitySchemaFieldDefinitionConfiguration>().ToList();

        Assert.Equal("Active Directory user", provider.Name);
        Assert.Equal(47, fields.Count);
        // Sorted ordinally by name: dn, objectClass, sAMAccountName, userAccountControl.
        Assert.Equal("dn objectClass sAMAccountName userAccountControl", string.Join(" ", fields.Where(field => field.Required).Select(field => field.FieldName).OrderBy(name => name.ValueName, StringComparer.Ordinal)));
        Assert.Equal(
            "createTimeStamp modifyTimeStamp name objectGUID objectSid pwdLastSet structuralObjectClass subSchemaSubEntry",
            string.Join(" ", fields.Where(field => field.ReadOnly).Select(field => field.FieldName).OrderBy(name => name.ValueName, StringComparer.Ordinal)));
        // Not sorted, so the schema must list objectClass before structuralObjectClass.
        Assert.Equal(new[] { "objectClass", "structuralObjectClass" }, fields.Where(field => field.MultiValued).Select(field => field.FieldName.ValueName));
    }

    [Fact]
    public async Task FullImportReadsEveryMatchingEntryPageByPage()
    {
        string ou = _Host.CreateOU();
        string never = Host.AddUser(ou, Host.Unique("n"));
        // Gives the raw attribute as a tick count from the epoch, which the import must read back
        // as a DateValue equal to Expiry.
        string expiring = Host.AddUser(ou, Host.Unique("e"), new DirectoryAttribute("accountExpires", (Expiry - ADConstants.AccountExpiresEpoch).Ticks.ToString()));
        string third = Host.AddUser(ou, Host.Unique("t"));
        // Both groups list the expiring user as a member, so its memberOf must show both group
        // DNs; the groups fall outside the person filter and are never imported.
        string[] groups = { $"CN={Host.Unique("g")},{ou}", $"CN={Host.Unique("g")},{ou}" };
        groups.Visit(group => Host.Send(new AddRequest(group, new DirectoryAttribute("objectClass", "group"), new DirectoryAttribute("member", expiring))));
        var state = new StoredValueCollection();

        // Configure sets a page size of 2, so these three users need two pages.
        IEnumerable<IConnectorEntity> result = await _Host.CreateConnector(_Host.Configure(ou)).GetAllEntitiesAsync(state, default);
        // The result is read lazily: the watermark is absent before enumeration and present by the
        // assert at the end of this test.
        Assert.False(state.Contains("UsnChanged"));
        var entities = result.ToDictionary(entity => (string)entity.GetValue<StringValue>("dn"));

        // Default ordering puts the DNs in the order of their CN prefixes e, n, t.
        Assert.Equal(new[] { expiring, never, third }, entities.Keys.OrderBy(dn => dn));
        Assert.False(entities[never].Contains("accountExpires"));
        // ValueBase equality also compares ValueType, so a TimestampValue holding the same instant
        // would fail here.
        Assert.Equal(new DateValue(Expiry), entities[expiring].GetValueEntry("accountExpires"));
        // A user added with no password is expected to decode to these flags in rising bit order:
        // 0x2, 0x20, 0x200.
        Assert.Equal(new[] { "ACCOUNTDISABLE", "PASSWD_NOTREQD", "NORMAL_ACCOUNT" }, entities[never].GetMultiValues("userAccountControl").Select(value => value.ToString()));
        // Both sides are sorted because the order of memberOf values is not fixed.
        Assert.Equal(groups.OrderBy(dn => dn), entities[expiring].GetMultiValues("memberOf").Select(value => value.ToString()).OrderBy(dn => dn));
        Assert.StartsWith("S-1-5-21-", entities[never].GetValue<StringValue>("objectSid").Value);
        // objectGUID must come through as the same raw bytes the directory returns, not as a
        // GuidValue.
        Assert.Equal(Host.Read(never, "objectGUID").Attributes["objectGUID"].GetValues(typeof(byte[]))[0], entities[never].GetValue<ByteValue>("objectGUID").Value);
        Assert.False(entities[never].Contains("pwdLastSet"));
        Assert.Equal(new IntegerValue(0), entities[never].GetValueEntry("countryCode"));
        // This assumes the clocks of the test machine and the directory agree to within five
        // minutes.
        Assert.InRange(entities[never].GetValue<TimestampValue>("createTimeStamp").Value, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);
        // The watermark is the highest uSNChanged among the imported users, read directly from the
        // directory.
        Assert.Equal(entities.Keys.Max(dn => long.Parse((string)Host.Read(dn, "uSNChanged").Attributes["uSNChanged"][0])), state.GetValue<long>("UsnChanged"));
    }

    [Fact]
    public async Task PollReadsOnlyTheEntriesChangedSinceTheStoredUsn()
    {
        string ou = _Host.CreateOU();
        string changed = Host.AddUser(ou, Host.Unique("c"));
        Host.AddUser(ou, Host.Unique("u"));
        IMultiKeyedConnector connector = _Host.CreateConnector(_Host.Configure(ou));
        var state = new StoredValueCollection();
        Assert.Equal(2, (await connector.GetAllEntitiesAsync(state, default)).Count());
        long imported = state.GetValue<long>("UsnChanged");

        // An immediate poll after the import finds nothing, because the watermark already covers
        // both users.
        Assert.Empty(await connector.PollEntityChangesAsync(state, default));
        Host.Send(new ModifyRequest(changed, DirectoryAttributeOperation.Replace, "description", "changed"));

        Assert.Equal(new[] { changed }, (await connector.PollEntityChangesAsync(state, default)).Select(entity => (string)entity.GetValue<StringValue>("dn")));
        Assert.True(state.GetValue<long>("UsnChanged") > imported);
        // The poll above advanced the watermark, so the same change is not returned twice.
        Assert.Empty(await connector.PollEntityChangesAsync(state, default));
        var older = new StoredValueCollection();
        // A collection holding only the import's USN, as a string under UsnChangedToken, also
        // works as a starting point for a poll.
        older.SetValue("UsnChangedToken", imported.ToString());
        Assert.Equal(new[] { changed }, (await connector.PollEntityChangesAsync(older, default)).Select(entity => (string)entity.GetValue<StringValue>("dn")));
    }

    [Fact]
    public async Task AddCreatesEntriesAndReportsEachFailure()
    {
        string ou = _Host.CreateOU();
        ConnectorFactoryInformation information = _Host.Configure(ou);
        // The bad user's parent OU does not exist, so only its add fails in the directory.
        IConnectorEntity bad = NewUser(information.Schema, $"OU=missing,{ou}"), good = NewUser(information.Schema, ou);
        var results = new SaveResults<IConnectorEntity, GroupedNameValueCollectionKey>();

        await _Host.CreateConnector(information).AddEntitiesAsync(new[] { bad, good }, results);

        SearchResultEntry entry = Host.Read((string)good.GetValue<StringValue>("dn"), "objectGUID", "accountExpires", "userAccountControl");
        // After the add, the entity's objectGUID holds the directory's bytes instead of the random
        // GuidValue that Stored gave it.
        Assert.Equal(entry.Attributes["objectGUID"].GetValues(typeof(byte[]))[0], good.GetValue<ByteValue>("objectGUID").Value);
        Assert.Equal((Expiry - ADConstants.AccountExpiresEpoch).Ticks.ToString(), entry.Attributes["accountExpires"][0]);
        // The single flag NORMAL_ACCOUNT is written as its value, 512.
        Assert.Equal("512", entry.Attributes["userAccountControl"][0]);
        // Each recorder's last count is 1: one add succeeded and one failed.
        Assert.Equal(1, ((ProgressRecorder)results.SuccessfulProgress).Last);
        Assert.Equal(1, ((ProgressRecorder)results.FailureProgress).Last);
        Assert.IsType<DirectoryOperationException>(results.Failed[bad]);
    }

    [Fact]
    public async Task UpdateWritesOnlyTheChangedAttributesAndReportsEachFailure()
    {
        string ou = _Host.CreateOU();
        string dn = Host.AddUser(ou, Host.Unique("u"), new DirectoryAttribute("title", "before"), new DirectoryAttribute("description", "before"));
        IMultiKeyedConnector connector = _Host.CreateConnector(_Host.Configure(ou));
        // Two separate imports give two independent objects: original is the baseline, and changed
        // is the one that gets edited.
        IConnectorEntity original = (await connector.GetAllEntitiesAsync(new StoredValueCollection(), default)).Single();
        IConnectorEntity changed = (await connector.GetAllEntitiesAsync(new StoredValueCollection(), default)).Single();
        changed.SetValue("title", (StringValue)"after");
        // The description is changed behind the connector's back; it must survive the update
        // because only title differs between changed and original.
        Host.Send(new ModifyRequest(dn, DirectoryAttributeOperation.Replace, "description", "elsewhere"));
        // Not in the directory and has no original, so its update must fail without stopping the
        // update of changed.
        IConnectorEntity missing = Stored($"CN=missing,{ou}");
        missing.SetValue("title", (StringValue)"after");
        var results = new SaveResults<IConnectorEntity, GroupedNameValueCollectionKey>();

        await connector.UpdateEntitiesAsync(new[] { missing, changed }, new IEntity[] { original }, results);

        SearchResultEntry entry = Host.Read(dn, "title", "description");
        Assert.Equal(new[] { "after", "elsewhere" }, new[] { entry.Attributes["title"][0], entry.Attributes["description"][0] });
        Assert.Equal(new[] { changed }, results.Succeeded);
        Assert.IsType<DirectoryOperationException>(results.Failed[missing]);
    }

    [Fact]
    public async Task DeleteRemovesEntriesByKeyAndReportsEachFailure()
    {
        string ou = _Host.CreateOU();
        Host.AddUser(ou, Host.Unique("d"));
        ConnectorFactoryInformation information = _Host.Configure(ou);
        IMultiKeyedConnector connector = _Host.CreateConnector(information);
        // Delete receives keys only, so both entities are put into the repository that this
        // information creates, where their keys can be matched.
        ICollection<IConnectorEntity> store = information.EntityRepositoryFactory.CreateComponent().Entities;
        IConnectorEntity stored = (await connector.GetAllEntitiesAsync(new StoredValueCollection(), default)).Single(), gone = Stored($"CN=gone,{ou}");
        store.Add(stored);
        store.Add(gone);
        var results = new SaveResults<MultiKeyValue<GroupedNameValueCollectionKey>, GroupedNameValueCollectionKey>();

        await connector.DeleteEntitiesAsync(new[] { stored, gone }.Select(entity => entity.GetMultiKeyValue(connector.Key)), results);

        // The imported user is gone from the OU, and the key of gone, whose DN never existed, is
        // the only failure.
        Assert.Empty(((SearchResponse)Host.Send(new SearchRequest(ou, "(objectClass=user)", SearchScope.Subtree))).Entries);
        Assert.Equal(new[] { gone.GetMultiKeyValue(connector.Key) }, results.Failed.Keys);
        Assert.Equal(1, ((ProgressRecorder)results.SuccessfulProgress).Last);
        // Deleting everything is refused with NotSupportedException rather than carried out.
        await Assert.ThrowsAsync<NotSupportedException>(connector.DeleteAllEntitiesAsync);
    }

    [Fact]
    public async Task SetAndChangePasswordOfAStoredUser()
    {
        string ou = _Host.CreateOU();
        ConnectorFactoryInformation information = _Host.Configure(ou);
        IMultiKeyedConnector connector = _Host.CreateConnector(information);
        IConnectorEntity user = NewUser(information.Schema, ou);
        // NewUser gives the account First-Pass-1, and it is put into the repository so that its
        // key can be found later.
        await connector.AddEntityAsync(user, new SaveResults<IConnectorEntity, GroupedNameValueCollectionKey>());
        information.EntityRepositoryFactory.CreateComponent().Entities.Add(user);
        var dn = (string)user.GetValue<StringValue>("dn");

        await connector.SetPasswordAsync(user.GetMultiKeyValue(connector.Key), "Second-Pass-2");
        // Binding as the user's DN with the new password proves the password was set, because Send
        // throws if the bind fails; attribute 1.1 asks the server to return no attributes.
        Host.Send(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, "1.1"), dn, "Second-Pass-2");
        await connector.ChangePasswordAsync(user.GetMultiKeyValue(connector.Key), "Third-Pass-3", "Second-Pass-2");
        Host.Send(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, "1.1"), dn, "Third-Pass-3");

        // Same DN but a new random key: the lookup goes by key through the repository, so the user
        // is reported as not found.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => connector.SetPasswordAsync(Stored(dn).GetMultiKeyValue(connector.Key), "Fourth-Pass-4"));
        Assert.Contains("not found", error.Message);
    }

    [Fact]
    public void CheckADUserExistsAnswersWhetherTheUserIsThere()
    {
        Assert.Equal("True", (string)_Host.PlugIns.Call<XElement, XElement>("CheckADUserExists", Request("Administrator")).Attribute("userExists"));
        Assert.Equal("False", (string)_Host.PlugIns.Call<XElement, XElement>("CheckADUserExists", Request(Host.Unique("x"))).Attribute("userExists"));
        // A name containing * matches nothing, so the name is not used as a wildcard pattern.
        Assert.Equal("False", (string)_Host.PlugIns.Call<XElement, XElement>("CheckADUserExists", Request("Admin*")).Attribute("userExists"));
    }

    [Fact]
    public void MultiValueToStringAdapterGivesTheStringsOfAMultiValue()
    {
        var adapter = new MultiValueToStringAdapter();

        // Each member of the multi-value becomes its own string, in its original order.
        Assert.Equal(new[] { "a", "b" }, adapter.Transform(new EntitySchemaFieldDefinition(ValueType.String | ValueType.MultiValue, "s").CreateValue(new[] { "a", "b" })));
        Assert.Equal(new[] { "1", "2" }, adapter.Transform(new EntitySchemaFieldDefinition(ValueType.Integer | ValueType.MultiValue, "i").CreateValue(new[] { 1, 2 })));
    }

    private static IConnectorEntity NewUser(IEntitySchema schema, string container)
    {
        // One name serves as both the CN and the sAMAccountName.
        string name = Host.Unique("a");
        IConnectorEntity entity = Stored($"CN={name},{container}");
        // Values come from the schema here, because Configure made userAccountControl a
        // multi-valued string field.
        entity.SetValue("objectClass", schema["objectClass"].CreateValue("user"));
        entity.SetValue("sAMAccountName", (StringValue)name);
        entity.SetValue("unicodePwd", (StringValue)"First-Pass-1");
        entity.SetValue("accountExpires", new DateValue(Expiry));
        entity.SetValue("userAccountControl", schema["userAccountControl"].CreateValue("NORMAL_ACCOUNT"));
        return entity;
    }

    /// <summary>An entity as the host's store holds it: its DN and a key of its own.</summary>
    private static IConnectorEntity Stored(string dn)
    {
        var entity = new ConnectorEntity();
        entity.SetValue("dn", (StringValue)dn);
        // A fresh random GUID is a key that matches no stored entity unless the test adds this
        // entity to the repository itself.
        entity.SetValue("objectGUID", new GuidValue(Guid.NewGuid()));
        return entity;
    }

    /// <summary>
    /// Builds the XML the CheckADUserExists method receives: the account name, the agent to use and
    /// the domain root to search under.
    /// </summary>
    private XElement Request(string sAMAccountName) =>
        new XElement("Request", new XAttribute("sAMAccountName", sAMAccountName), new XAttribute("agentId", _Host.AgentId), new XAttribute("rootDN", Host.Domain));
}
