// Stands in for the Elmerio Identity Broker host: connectors, their factories, the entity store, save results and stored values.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Elmerio.Framework;
using Elmerio.Framework.StoredValues;

namespace Elmerio.Framework.StoredValues
{
    public interface IStoredValueCollection
    {
        bool Contains(string name);

        T GetValue<T>(string name);

        void SetValue(string name, object value);
    }

    public class StoredValueCollection : IStoredValueCollection
    {
        private readonly Dictionary<string, object> _Values = new Dictionary<string, object>();

        public bool Contains(string name) => _Values.ContainsKey(name);

        public T GetValue<T>(string name) => (T)_Values[name];

        public void SetValue(string name, object value) => _Values[name] = value;
    }
}

namespace Elmerio.Product.IdentityBroker
{
    public interface IMultiKeyedConnector : IDisposable
    {
        IMultiKey<GroupedNameValueCollectionKey> Key { get; }

        Task<IEnumerable<IConnectorEntity>> GetAllEntitiesAsync(IStoredValueCollection storedValueState, CancellationToken cancellationToken);

        Task<IEnumerable<IConnectorEntity>> PollEntityChangesAsync(IStoredValueCollection changeState, CancellationToken cancellationToken);

        Task AddEntitiesAsync(IEnumerable<IConnectorEntity> entities, ISaveEntityResults<IConnectorEntity, GroupedNameValueCollectionKey> results);

        Task AddEntityAsync(IConnectorEntity entity, ISaveEntityResults<IConnectorEntity, GroupedNameValueCollectionKey> results);

        Task UpdateEntitiesAsync(IEnumerable<IConnectorEntity> entities, IEnumerable<IEntity> originalEntities, ISaveEntityResults<IConnectorEntity, GroupedNameValueCollectionKey> results);

        Task UpdateEntityAsync(IConnectorEntity entity, IEntity originalEntity, ISaveEntityResults<IConnectorEntity, GroupedNameValueCollectionKey> results);

        Task DeleteEntitiesAsync(IEnumerable<MultiKeyValue<GroupedNameValueCollectionKey>> entityIds, ISaveKeyedResults<MultiKeyValue<GroupedNameValueCollectionKey>> results);

        Task DeleteEntityAsync(MultiKeyValue<GroupedNameValueCollectionKey> entityId, ISaveKeyedResults<MultiKeyValue<GroupedNameValueCollectionKey>> results);

        Task DeleteAllEntitiesAsync();

        Task SetPasswordAsync(MultiKeyValue<GroupedNameValueCollectionKey> entityId, string newPassword);

        Task ChangePasswordAsync(MultiKeyValue<GroupedNameValueCollectionKey> entityId, string newPassword, string oldPassword);
    }

    public interface IMultiKeyedConnectorFactory : IPlugInFactory<IMultiKeyedConnector, IMultiKeyedConnectorFactoryInformation>
    {
        string Name { get; }

        string DisplayName { get; }

        string Description { get; }
    }

    public interface ISchemaProviderFactoryInformation { }

    public interface IMultiKeyedConnectorFactoryInformation : ISchemaProviderFactoryInformation
    {
        IEntitySchema Schema { get; }

        IMultiKey<GroupedNameValueCollectionKey> Key { get; }

        IDictionary<string, Guid> Agents { get; }

        string DisplayName { get; }

        Guid ConnectorId { get; }

        XElement ExtendedConfiguration { get; }

        IConnectorEntityPartitionContextFactory EntityRepositoryFactory { get; }

        IAgentRepository AgentRepository { get; }

        IEntitySchemaConfigurationUtility SchemaConfigurationUtility { get; }
    }

    public class ConnectorFactoryInformation : IMultiKeyedConnectorFactoryInformation
    {
        public IEntitySchema Schema { get; set; }

        public IMultiKey<GroupedNameValueCollectionKey> Key { get; set; }

        /// <summary>The connector's agents: agent factory name to agent id.</summary>
        public IDictionary<string, Guid> Agents { get; set; } = new Dictionary<string, Guid>();

        public string DisplayName { get; set; }

        public Guid ConnectorId { get; set; } = Guid.NewGuid();

        public XElement ExtendedConfiguration { get; set; }

        public IConnectorEntityPartitionContextFactory EntityRepositoryFactory { get; set; } = new ConnectorEntityStore();

        public IAgentRepository AgentRepository { get; set; }

        public IEntitySchemaConfigurationUtility SchemaConfigurationUtility { get; set; } = new EntitySchemaConfigurationUtility();
    }

    public interface ISchemaProvider
    {
        string FactoryName { get; }

        IEntitySchemaConfiguration GetSchema(ISchemaProviderFactoryInformation factoryInformation);
    }

    public interface ISchemaProviderDescription
    {
        string Name { get; }
    }

    public interface IConnectorEntityPartitionContextFactory
    {
        IConnectorEntityPartitionContext CreateComponent();
    }

    public interface IConnectorEntityPartitionContext : IDisposable
    {
        ICollection<IConnectorEntity> Entities { get; }
    }

    /// <summary>The host's in-memory store of a connector's entities, filled from imports and adds.</summary>
    public class ConnectorEntityStore : IConnectorEntityPartitionContextFactory, IConnectorEntityPartitionContext
    {
        public ICollection<IConnectorEntity> Entities { get; } = new List<IConnectorEntity>();

        public IConnectorEntityPartitionContext CreateComponent() => this;

        public void Dispose() { }
    }

    public interface ISaveKeyedResults<TKey>
    {
        IProgress<int> SuccessfulProgress { get; }

        IProgress<int> FailureProgress { get; }

        void SetFailed(TKey item, Exception error);

        void SetSucceeded(TKey item);
    }

    public interface ISaveEntityResults<TEntity, TKey> : ISaveKeyedResults<TEntity> { }

    /// <summary>Records what a connector reports of a save.</summary>
    public class SaveResults<TEntity, TKey> : ISaveEntityResults<TEntity, TKey>
    {
        public IProgress<int> SuccessfulProgress { get; } = new ProgressRecorder();

        public IProgress<int> FailureProgress { get; } = new ProgressRecorder();

        public List<TEntity> Succeeded { get; } = new List<TEntity>();

        public Dictionary<TEntity, Exception> Failed { get; } = new Dictionary<TEntity, Exception>();

        public void SetFailed(TEntity item, Exception error) => Failed.Add(item, error);

        public void SetSucceeded(TEntity item) => Succeeded.Add(item);
    }

    public class ProgressRecorder : IProgress<int>
    {
        public int Last { get; private set; }

        public void Report(int value) => Last = value;
    }
}
