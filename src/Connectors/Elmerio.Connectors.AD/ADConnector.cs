/*
 * Bridges an identity-broker entity store and an Active Directory agent, which is fetched from the
 * agent repository by id on each call. Reads go through TransformEntry, which routes each returned
 * attribute to a custom reader or to the generic LDAP value mapping and tracks the highest
 * uSNChanged seen. That maximum is saved in the stored-value state so later polls ask only for
 * newer changes. Writes go through ConvertToAttributes, where custom writers for accountExpires,
 * unicodePwd and, when the schema marks it multi-valued, userAccountControl replace plain string
 * conversion. Both custom tables are fixed in the constructor and not changed afterwards.
 */
namespace Elmerio.Connectors.AD
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.DirectoryServices.Protocols;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Elmerio.Framework;
    using Elmerio.Framework.Collections;
    using Elmerio.Framework.StoredValues;
    using Elmerio.Product.IdentityBroker;

    public class ADConnector : IADConnector
    {
        [NotNull]
        private readonly Guid _AgentId;

        [NotNull]
        private readonly IAgentRepository _AgentRepository;

        [NotNull]
        private readonly IADConnectorInformation _ConnectorInformation;

        /// <summary>
        /// Readers keyed by LDAP attribute name, matched case-insensitively; when a returned
        /// attribute has a reader, the reader fills the entity in place of the generic mapping.
        /// </summary>
        [NotNull]
        private readonly IDictionary<string, Action<ADAgent, string, IConnectorEntity, SearchResultEntry>> _CustomReadAttributes;

        /// <summary>
        /// Writers keyed by schema field name that produce the outgoing attribute values; a writer
        /// is used even when the entity lacks the field, so its empty or default result decides
        /// what is sent.
        /// </summary>
        [NotNull]
        private readonly IDictionary<string, Func<IConnectorEntity, IEnumerable<object>>> _CustomWriteAttributes;

        [NotNull]
        private readonly IConnectorEntityPartitionContextFactory _EntityRepository;

        /// <summary>
        /// Attribute names requested from the directory, paired with the field definitions used to
        /// build entity values from raw LDAP data.
        /// </summary>
        [NotNull]
        private readonly IDictionary<string, IEntitySchemaFieldDefinition> _LDAPAttributes;

        private readonly IEntitySchema _Schema;

        public ADConnector(
            [NotNull] IEntitySchema schema,
            [NotNull] IMultiKey<GroupedNameValueCollectionKey> key,
            [NotNull] IConnectorEntityPartitionContextFactory entityRepository,
            Guid adAgent,
            [NotNull] IAgentRepository repository,
            [NotNull] IADConnectorInformation connectorInformation,
            [NotNull] IDictionary<string, IEntitySchemaFieldDefinition> ldapAttributes)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (entityRepository == null)
            {
                throw new ArgumentNullException("entityRepository");
            }

            if (connectorInformation == null)
            {
                throw new ArgumentNullException("connectorInformation");
            }

            _Schema = schema;
            Key = key;
            _EntityRepository = entityRepository;
            _AgentId = adAgent;
            _AgentRepository = repository;
            _ConnectorInformation = connectorInformation;
            _LDAPAttributes = ldapAttributes;

            #region Setup for custom read attributes (with conversions)

            // accountExpires arrives as a tick count after ADConstants.AccountExpiresEpoch and is
            // turned into a date value on read.
            _CustomReadAttributes = new Dictionary<string, Action<ADAgent, string, IConnectorEntity, SearchResultEntry>>(
                StringComparer.InvariantCultureIgnoreCase)
            {
                {
                    "accountExpires", CustomAccountExpiresAttribute
                }
            }; //converting accountExpires long value into DateTime

            // The userAccountControl flag integer is split into flag names only when the schema
            // holds it as a multi-valued field; otherwise it is mapped as a plain value.
            if (_Schema.ContainsKey("userAccountControl")
                && _Schema["userAccountControl"].MultiValued)
            {
                _CustomReadAttributes.Add("userAccountControl", CustomMultiUACAttribute);
            }

            // Large attributes are fetched separately by the agent; because Add is used, a large
            // attribute already named above (compared ignoring case) makes the constructor throw
            // ArgumentException.
            foreach (var largeAttribute in connectorInformation.LargeAttributes)
            {
                _CustomReadAttributes.Add(largeAttribute, LargeReadAttribute);
            }

            #endregion Setup for custom read attributes (with conversions)

            #region Setup for custom write attributes (with conversions)

            _CustomWriteAttributes = new Dictionary<string, Func<IConnectorEntity, IEnumerable<object>>>(
                StringComparer.InvariantCultureIgnoreCase)
            {
                {
                    "accountExpires", CustomAccountExpiresAttribute
                }, 
                {
                    "unicodePwd", CustomUnicodePwdAttribute
                }
            };

            // Mirrors the read-side rule, so a multi-valued userAccountControl is folded back into
            // one decimal flag value on write.
            if (_Schema.ContainsKey("userAccountControl")
                && _Schema["userAccountControl"].MultiValued)
            {
                _CustomWriteAttributes.Add("userAccountControl", CustomMultiUACAttribute);
            }

            #endregion Setup for custom write attributes (with conversions)
        }

        public IMultiKey<GroupedNameValueCollectionKey> Key { get; private set; }

        public async Task AddEntitiesAsync(IEnumerable<IConnectorEntity> entities, ISaveEntityResults<IConnectorEntity, GroupedNameValueCollectionKey> results)
        {
            ADAgent agent = GetAgent();

            int successCount = 0;
            int failureCount = 0;

            // Materialised once so the instruction sequence and the result pairing below work over
            // the same entities in the same order.
            IConnectorEntity[] entitiesArray = entities.ToArray();

            IEnumerable<AddEntryIntruction> instructions =
                entitiesArray.Select(
                    entity =>
                        {
                            // Each add instruction carries the entity's dn plus all attributes
                            // produced by ConvertToAttributes.
                            var dn = (string)entity.GetValue<StringValue>("dn");
                            var attributes = ConvertToAttributes(entity);

                            return new AddEntryIntruction(dn, attributes);
                        });

            // The agent is also given the requested attribute names and the primary object class;
            // one result tuple comes back per instruction, holding the new object's GUID or the
            // exception.
            IEnumerable<Tuple<Guid, Exception>> addResults = await agent.AddEntriesAsync(
                instructions,
                _LDAPAttributes.Keys,
                _ConnectorInformation.PrimaryObjectClass);

            entitiesArray.Zip(
                addResults,
                (entity, result) =>
                    {
                        if (result.Item2 == null)
                        {
                            entity.SetValue("objectGUID", (GuidValue)result.Item1);

                            results.SuccessfulProgress.Report(++successCount);
                        }
                        else
                        {
                            results.SetFailed(entity, result.Item2);

                            results.FailureProgress.Report(++failureCount);
                        }
                    });
        }

        public async Task AddEntityAsync(IConnectorEntity entity, ISaveEntityResults<IConnectorEntity, GroupedNameValueCollectionKey> results)
        {
            await AddEntitiesAsync(new[] { entity }, results);
        }

        /// <summary>
        /// The old password is not passed on; a change is carried out as a plain password set.
        /// </summary>
        public async Task ChangePasswordAsync(MultiKeyValue<GroupedNameValueCollectionKey> entityId, string newPassword, string oldPassword)
        {
            await SetPasswordAsync(entityId, newPassword);
        }

        public Task DeleteAllEntitiesAsync()
        {
            throw new NotSupportedException();
        }

        public async Task DeleteEntitiesAsync(IEnumerable<MultiKeyValue<GroupedNameValueCollectionKey>> entityIds, ISaveKeyedResults<MultiKeyValue<GroupedNameValueCollectionKey>> results)
        {
            IADAgent agent = GetAgent();

            int successCount = 0;
            int failureCount = 0;

            // The partition context is only used to map requested keys to stored entities, and it
            // stays open until the agent finishes deleting.
            using (IConnectorEntityPartitionContext context = _EntityRepository.CreateComponent())
            {
                // Builds a dn-to-key map so the agent can delete by dn while failures are reported
                // against the caller's key; ids with no stored entity are never sent, and two
                // entities sharing a dn make ToDictionary throw.
                var entities = (from entity in context.Entities
                                where entityIds.Contains(entity.GetMultiKeyValue(this.Key))
                                select entity).ToDictionary(entity => (string)entity.GetValue<StringValue>("dn"), entity => entity.GetMultiKeyValue(this.Key));

                // Progress counters are incremented inside the callbacks, so each report carries
                // the running total at that moment.
                await agent.DeleteEntriesAsync(
                    entities.Keys,
                    (dn, ex) => results.SetFailed(entities[dn], ex),
                    () => results.SuccessfulProgress.Report(++successCount),
                    () => results.FailureProgress.Report(++failureCount));
            }
        }

        public async Task DeleteEntityAsync(MultiKeyValue<GroupedNameValueCollectionKey> entityId, ISaveKeyedResults<MultiKeyValue<GroupedNameValueCollectionKey>> results)
        {
            await DeleteEntitiesAsync(new[] { entityId }, results);
        }

        public void Dispose()
        {
        }

        public async Task<IEnumerable<IConnectorEntity>> GetAllEntitiesAsync(IStoredValueCollection storedValueState, CancellationToken cancellationToken)
        {
            ADAgent agent = GetAgent();

            // Starts at zero so the first entry's uSNChanged always becomes the token.
            var uSNChangedToken = 0L;
            ICollection<string> attributes = _LDAPAttributes.Keys.ToList();
            // uSNChanged is requested on top of the schema attributes because TransformEntry reads
            // it from every entry to track the change token.
            attributes.Add("uSNChanged");

            // Select is lazy, so the token grows only while the caller enumerates; the value
            // stored under UsnChanged is the maximum accumulated when the ActionOnLast callback
            // runs.
            IEnumerable<IConnectorEntity> transformedEntries =
                (await agent.GetEntriesAsync(_ConnectorInformation.ObjectContainer, _ConnectorInformation.Filter, _ConnectorInformation.PageSize, attributes, _ConnectorInformation.PrimaryObjectClass, true, cancellationToken)).Select(
                    entry => TransformEntry(agent, entry, ref uSNChangedToken))
                    .ActionOnLast(() => storedValueState.SetValue("UsnChanged", uSNChangedToken));

            return transformedEntries;
        }

        public async Task<IEnumerable<IConnectorEntity>> PollEntityChangesAsync(IStoredValueCollection changeState, CancellationToken cancellationToken)
        {
            ADAgent agent = GetAgent();

            // Resumes from the last saved token, or from zero when none was saved.
            long uSNChangedToken = GetUsnChangedToken(changeState);

            // Keeps entries matching the configured filter whose uSNChanged is above the token;
            // with filter (objectClass=user) and token 5000 it becomes
            // (&(objectClass=user)(!(uSNChanged<=5000))).
            string filter = string.Format(
                "(&{0}(!(uSNChanged<={1})))",
                _ConnectorInformation.Filter,
                uSNChangedToken);

            ICollection<string> attributes = _LDAPAttributes.Keys.ToList();
            attributes.Add("uSNChanged");

            // Same lazy pipeline as the full read, except for the filter and the flag passed to
            // the agent; the new maximum is written back into the same change state.
            IEnumerable<IConnectorEntity> transformedEntries =
                (await agent.GetEntriesAsync(_ConnectorInformation.ObjectContainer, filter, _ConnectorInformation.PageSize, attributes, _ConnectorInformation.PrimaryObjectClass, false, cancellationToken)).Select(
                    entry => TransformEntry(agent, entry, ref uSNChangedToken))
                    .ActionOnLast(() => changeState.SetValue("UsnChanged", uSNChangedToken));

            return transformedEntries;
        }

        public async Task SetPasswordAsync(MultiKeyValue<GroupedNameValueCollectionKey> entityId, string newPassword)
        {
            IADAgent agent = GetAgent();

            using (IConnectorEntityPartitionContext context = _EntityRepository.CreateComponent())
            {
                // The stored objectGUID is used instead of the stored dn, and the current dn is
                // looked up from the directory below.
                ByteValue result = (from entity in context.Entities
                                    where entityId == entity.GetMultiKeyValue(this.Key)
                                    select entity.GetValue<ByteValue>("objectGUID")).FirstOrDefault();

                // Reached when no stored entity matches the key or the match yields no objectGUID
                // value.
                if (result == null)
                {
                    throw new InvalidOperationException("The entity to set the password for was not found.");
                }

                StringValue dn = await agent.LookupDNFromObjectGUIDAsync(result.Value);

                // The plain text is turned into the byte form the agent writes.
                byte[] pwd = ADHelpers.PreparePassword(newPassword);

                await agent.SetPasswordAsync(dn, pwd);
            }
        }

        public async Task UpdateEntitiesAsync(IEnumerable<IConnectorEntity> entities, IEnumerable<IEntity> originalEntities, ISaveEntityResults<IConnectorEntity, GroupedNameValueCollectionKey> results)
        {
            IADAgent agent = GetAgent();

            int successCount = 0;
            int failureCount = 0;

            // Originals are indexed by the schema key; two originals with the same key make
            // ToDictionary throw before any entity is processed.
            IDictionary<MultiKeyValue<GroupedNameValueCollectionKey>, IEntity> originalEntitiesById = originalEntities.ToDictionary(GetEntityUniqueId);

            foreach (IConnectorEntity entity in entities)
            {
                // Each entity is handled on its own, so one failure is recorded and the loop goes
                // on with the next entity.
                try
                {
                    MultiKeyValue<GroupedNameValueCollectionKey> entityId = entity.GetMultiKeyValue(this.Key);

                    //
                    // Accounting for possibility that not all partitions are loaded into the target store.
                    // If a partition doesn't exist in memory then treat it as if there are no attributes in it.
                    // Therefore all changes would equal all values within the entities (non null).
                    //
                    IEntity original;
                    originalEntitiesById.TryGetValue(entityId, out original);

                    // Lists every schema field except dn whose value differs from the original;
                    // with no original, each field with a non-null value counts as changed.
                    string[] changedFields =
                        _Schema
                            .Where(field => !string.Equals(field.Key.ValueName, "dn", StringComparison.InvariantCultureIgnoreCase))
                            .Where(
                                field =>
                                !object.Equals(
                                    entity.GetValueOrDefault<IValue>(field.Key),
                                    original != null ? original.GetValueOrDefault<IValue>(field.Key) : null))
                            .Select(field => field.Key.ValueName)
                            .ToArray();

                    // All attributes are converted first, then only those whose names are among
                    // the changed fields are kept, compared ignoring case.
                    IDictionary<string, IEnumerable<object>> changeAttributes =
                        ConvertToAttributes(entity)
                        .Where(dest => changedFields.Contains(dest.Key, StringComparer.InvariantCultureIgnoreCase))
                        .ToDictionary(item => item.Key, item => item.Value);

                    // When nothing changed, no request is sent, but the entity is still marked as
                    // succeeded.
                    if (changeAttributes.Any())
                    {
                        await agent.UpdateEntryAttributesAsync((string)entity.GetValue<StringValue>("dn"), changeAttributes);
                    }

                    results.SetSucceeded(entity);

                    results.SuccessfulProgress.Report(++successCount);
                }
                catch (Exception ex)
                {
                    results.SetFailed(entity, ex);

                    results.FailureProgress.Report(++failureCount);
                }
            }
        }

        public async Task UpdateEntityAsync(IConnectorEntity entity, IEntity originalEntity, ISaveEntityResults<IConnectorEntity, GroupedNameValueCollectionKey> results)
        {
            await UpdateEntitiesAsync(new[] { entity }, new[] { originalEntity }, results);
        }

        /// <summary>
        /// A long under UsnChanged wins; otherwise a string under UsnChangedToken is parsed, which
        /// throws if it is not a valid integer; with neither key, zero is returned and every entry
        /// with a positive uSNChanged is read.
        /// </summary>
        private long GetUsnChangedToken(IStoredValueCollection changeState)
        {
            long result;

            if (changeState.Contains("UsnChanged"))
            {
                result = changeState.GetValue<long>("UsnChanged");
            }
            else if (changeState.Contains("UsnChangedToken"))
            {
                result = long.Parse(changeState.GetValue<string>("UsnChangedToken"));
            }
            else
            {
                result = 0L;
            }

            return result;
        }

        /// <summary>
        /// Builds the outgoing attribute map from the schema, not from the entity's own values, so
        /// fields outside the schema are never written.
        /// </summary>
        private IDictionary<string, IEnumerable<object>> ConvertToAttributes(IConnectorEntity entity)
        {
            IDictionary<string, IEnumerable<object>> attributes = new Dictionary<string, IEnumerable<object>>();

            Func<IConnectorEntity, IEnumerable<object>> customWriteFunction;
            foreach (IEntitySchemaFieldDefinition field in _Schema.Values)
            {
                // Custom writers are checked first, before the objectGUID skip and before any
                // presence test.
                if (_CustomWriteAttributes.TryGetValue(field.FieldName.ToString(), out customWriteFunction))
                {
                    attributes.Add(field.FieldName.ToString(), customWriteFunction(entity));
                    continue;
                }

                if (field.FieldName.ToString() == "objectGUID") //Not to be modified
                {
                    continue;
                }

                if (field.MultiValued)
                {
                    if (entity.Contains(field.FieldName))
                    {
                        IEnumerable<IValue> values = entity.GetMultiValues(field.FieldName);
                        // Each value of a multi-valued field is sent as its string form.
                        attributes.Add(field.FieldName.ToString(), values.Select(Convert.ToString));
                    }
                }
                else
                {
                    if (entity.Contains(field.FieldName))
                    {
                        IValue value = entity.GetValueEntry(field.FieldName);

                        var valueText = Convert.ToString(value);

                        // Single values that are empty or whitespace are left out rather than sent
                        // as empty strings.
                        if (!string.IsNullOrWhiteSpace(valueText))
                        {
                            attributes.Add(field.FieldName.ToString(), new[] { valueText });
                        }
                    }
                }
            }

            // A second pass drops objectGUID even if a custom writer produced it, and drops
            // attributes with no values, such as an absent unicodePwd or userAccountControl.
            IDictionary<string, IEnumerable<object>> results =
                attributes
                    .Where(attribute => attribute.Key != "objectGUID")
                    .Where(attribute => attribute.Value.Any())
                    .ToDictionary(pair => pair.Key, pair => pair.Value);

            return results;
        }

        /// <summary>
        /// Reads the attribute in a separate agent call by the entry's dn and blocks until it
        /// returns; an empty or null result leaves the entity without the field.
        /// </summary>
        private void LargeReadAttribute(ADAgent agent, string attributeName, IConnectorEntity entity, SearchResultEntry searchResultEntry)
        {
            IEnumerable<object> values = agent.LargeAttributeRetrieve(searchResultEntry.DistinguishedName, attributeName).Result;
            if (values != null && values.Any())
            {
                IValue valueEntry = _LDAPAttributes[attributeName].CreateValue(values);
                entity.SetValue(attributeName, valueEntry);
            }
        }

        private void CustomAccountExpiresAttribute(ADAgent agent, string attributeName, IConnectorEntity entity, SearchResultEntry searchResultEntry)
        {
            DirectoryAttribute attribute = searchResultEntry.Attributes["accountExpires"];

            // Only a string first value is converted; any other value type leaves the field unset.
            if (attribute[0] is string largeInt)
            {
                long largeValue = long.Parse(largeInt);
                // Values listed in AccountExpiresNeverValues mean the account does not expire, so
                // the field is left unset rather than given a date.
                if (!ADConstants.AccountExpiresNeverValues.Contains(largeValue))
                {
                    // The raw integer is taken as 100-nanosecond ticks after the epoch; for
                    // example, 10,000,000 gives one second after ADConstants.AccountExpiresEpoch.
                    DateTime value = ADConstants.AccountExpiresEpoch.AddTicks(largeValue);
                    IValue valueEntry = _LDAPAttributes["accountExpires"].CreateValue(value);
                    entity.SetValue("accountExpires", valueEntry);
                }
            }
        }

        /// <summary>
        /// Reverses the read conversion: dates and timestamps become tick counts since
        /// ADConstants.AccountExpiresEpoch, written with the invariant culture.
        /// </summary>
        private IEnumerable<string> CustomAccountExpiresAttribute(IConnectorEntity entity)
        {
            if (entity.Contains("accountExpires"))
            {
                IValue valueEntry = entity.GetValueEntry("accountExpires");

                string value;
                switch (valueEntry.ValueType)
                {
                    case FieldType.Timestamp:
                        long ticks = (((TimestampValue)valueEntry).Value - ADConstants.AccountExpiresEpoch).Ticks;
                        value = ticks.ToString(CultureInfo.InvariantCulture);
                        break;

                    case FieldType.Date:
                        value = (((DateValue)valueEntry).Value - ADConstants.AccountExpiresEpoch).Ticks.ToString(CultureInfo.InvariantCulture);
                        break;

                    default:
                        // Other value types are sent as their string form, unchanged.
                        value = Convert.ToString(valueEntry);
                        break;
                }

                return new[] { value };
            }
            else
            {
                // An absent value still sends "0", so every add and every changed update writes
                // accountExpires.
                return new[] { 0.ToString() };
            }
        }

        private void CustomMultiUACAttribute(ADAgent agent, string attributeName, IConnectorEntity entity, SearchResultEntry searchResultEntry)
        {
            DirectoryAttribute attribute = searchResultEntry.Attributes["userAccountControl"];

            if (attribute[0] is string largeInt)
            {
                // Enum.Parse accepts the decimal string that the directory returns and yields the
                // combined flag value.
                var enumValue = (UserAccountControl)Enum.Parse(typeof(UserAccountControl), largeInt, true);

                // Each selected flag becomes its enum name, so the field holds one name per set
                // flag.
                IEnumerable<string> multiValue = enumValue.GetAllSelectedItems().Select(value => Enum.GetName(typeof(UserAccountControl), value));
                entity.SetValue("userAccountControl", _LDAPAttributes["userAccountControl"].CreateValue(multiValue));
            }
        }

        private IEnumerable<string> CustomMultiUACAttribute(IConnectorEntity entity)
        {
            if (entity.Contains("userAccountControl"))
            {
                IEnumerable<IValue> valueEntries = entity.GetMultiValues("userAccountControl");

                IEnumerable<string> values = valueEntries.Select(Convert.ToString);
                var uac = (UserAccountControl)0;
                // Flag names are parsed without regard to case and ORed together; a name that is
                // not a member of the enum makes Enum.Parse throw.
                values.Visit(enumValue => uac |= (UserAccountControl)Enum.Parse(typeof(UserAccountControl), enumValue, true));

                // Format "D" writes the combined flags as a decimal number; for example, names
                // whose values are 2 and 512 are sent as "514".
                return new[] { Enum.Format(typeof(UserAccountControl), uac, "D") };
            }
            else
            {
                return new string[0];
            }
        }

        private IEnumerable<object> CustomUnicodePwdAttribute(IConnectorEntity entity)
        {
            if (entity.Contains("unicodePwd"))
            {
                IValue value = entity.GetValueEntry("unicodePwd");

                // Byte values are treated as already prepared and sent as they are.
                if (value is ByteValue byteValue)
                {
                    return new object[] { byteValue.Value };
                }
                else
                {
                    var valueString = Convert.ToString(value);

                    // Any other value is taken as plain text and prepared the same way
                    // SetPasswordAsync prepares it.
                    return new[] { ADHelpers.PreparePassword(valueString) };
                }
            }
            else
            {
                return new object[0];
            }
        }

        /// <summary>
        /// The agent is fetched again on every call instead of being held in a field.
        /// </summary>
        private ADAgent GetAgent()
        {
            return _AgentRepository.GetAgent<ADAgent>(_AgentId);
        }

        /// <summary>
        /// Builds one entity from a search result; uSNChangedToken is raised to the highest
        /// uSNChanged seen so far across the entries.
        /// </summary>
        private IConnectorEntity TransformEntry(ADAgent agent, SearchResultEntry searchResultEntry, ref long uSNChangedToken)
        {
            IConnectorEntity entity = new ConnectorEntity();

            if (searchResultEntry.Attributes.AttributeNames != null)
            {
                foreach (var ldapAttributeName in searchResultEntry.Attributes.AttributeNames.OfType<string>())
                {
                    DirectoryAttribute attribute = searchResultEntry.Attributes[ldapAttributeName];

                    // Custom readers win over the generic mapping, and attributes outside
                    // _LDAPAttributes with no reader are ignored.
                    if (_CustomReadAttributes.Keys.Contains(ldapAttributeName))
                    {
                        _CustomReadAttributes[ldapAttributeName](agent, ldapAttributeName, entity, searchResultEntry);
                    }
                    else
                    {
                        if (_LDAPAttributes.Keys.Contains(ldapAttributeName, StringComparer.InvariantCultureIgnoreCase))
                        {
                            LDAPValueTypeOperations.AddValueToEntity(entity, _LDAPAttributes[ldapAttributeName], attribute);
                        }
                    }
                }

                // The first uSNChanged value is read as a string; entries where it is blank leave
                // the token unchanged.
                string uSNChanged = (string)searchResultEntry.Attributes["uSNChanged"][0];

                if (!string.IsNullOrWhiteSpace(uSNChanged))
                {
                    var uSNChangedLong = long.Parse(uSNChanged);
                    // Keeps the maximum, so entries returned in any order still yield the newest
                    // change number, for example tokens 700 and 650 keep 700.
                    uSNChangedToken = Math.Max(uSNChangedToken, uSNChangedLong);
                }
            }

            // Always force DN - may not contain its customReadAttribute
            entity.SetValue("dn", (StringValue)searchResultEntry.DistinguishedName);

            return entity;
        }

        /// <summary>
        /// Used to index the original entities by the schema's own key when matching them to
        /// updated entities.
        /// </summary>
        private MultiKeyValue<GroupedNameValueCollectionKey> GetEntityUniqueId(IEntity entity)
        {
            return entity.GetMultiKeyValue(_Schema.SchemaKey);
        }
    }
}
