// Stands in for the Elmerio Identity Broker host: plug-in plumbing and the agent, connector and plug-in engines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Elmerio.Framework;
using Elmerio.Framework.ObjectModel;
using Elmerio.Framework.Service.Shared;

namespace Elmerio.Framework
{
    public interface IElmerioEnginePlugIn : IDisposable { }

    public interface IElmerioEnginePlugInKey
    {
        string Name { get; }
    }

    public interface IPlugInFactory<TPlugIn, TPlugInFactoryInformation>
    {
        TPlugIn CreateComponent(TPlugInFactoryInformation factoryInformation);
    }

    public class ElmerioConfigurationException : Exception
    {
        public ElmerioConfigurationException(string message) : base(message) { }
    }

    public class MethodPlugIn<TRequest, TResponse>
    {
        public MethodPlugIn(string name, Func<TRequest, TResponse> method)
        {
            Name = name;
            Method = method;
        }

        public string Name { get; }

        public Func<TRequest, TResponse> Method { get; }
    }
}

namespace Elmerio.Framework.ObjectModel
{
    public class SingletonBase<TInterface, TInstance> where TInstance : TInterface, new()
    {
        public static TInterface Instance { get; } = new TInstance();
    }
}

namespace Elmerio.Framework.Messaging
{
    public interface IPlugInVersion
    {
        Version Version { get; }
    }

    public class CurrentVersion : IPlugInVersion
    {
        public CurrentVersion(object plugIn)
        {
            Version = plugIn.GetType().Assembly.GetName().Version;
        }

        public Version Version { get; }
    }
}

namespace Elmerio.Framework.Service.Client
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ElmerioServicePlugInAttribute : Attribute
    {
        public ElmerioServicePlugInAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Elmerio.Framework.Service.Shared
{
    using Elmerio.Framework.Messaging;

    public abstract class ElmerioEnginePlugInKeyBase<T> : IElmerioEnginePlugInKey
    {
        public virtual string Name => typeof(T).Name;
    }

    public interface IElmerioEnginePlugInFactoryInformation<TBranding>
    {
        IDictionary<IElmerioEnginePlugInKey, IElmerioEnginePlugIn> PlugIns { get; }

        TBranding Branding { get; }
    }

    public class ElmerioEnginePlugInFactoryInformation<TBranding> : IElmerioEnginePlugInFactoryInformation<TBranding>
    {
        public ElmerioEnginePlugInFactoryInformation(IDictionary<IElmerioEnginePlugInKey, IElmerioEnginePlugIn> plugIns, TBranding branding)
        {
            PlugIns = plugIns;
            Branding = branding;
        }

        public IDictionary<IElmerioEnginePlugInKey, IElmerioEnginePlugIn> PlugIns { get; }

        public TBranding Branding { get; }
    }

    public interface IElmerioEnginePlugInFactory<TBranding> : IPlugInFactory<IElmerioEnginePlugIn, IElmerioEnginePlugInFactoryInformation<TBranding>>
    {
        IEnumerable<IElmerioEnginePlugInKey> Dependencies { get; }

        IElmerioEnginePlugInKey PlugInKey { get; }

        IPlugInVersion PlugInVersion { get; }
    }
}

namespace Elmerio.Product.IdentityBroker
{
    public interface IIdentityBrokerBranding { }

    public class IdentityBrokerBranding : IIdentityBrokerBranding { }

    public class AgentEnginePlugInKey : ElmerioEnginePlugInKeyBase<AgentEnginePlugInKey> { }

    public class ConnectorEnginePlugInKey : ElmerioEnginePlugInKeyBase<ConnectorEnginePlugInKey> { }

    public class PlugInEnginePlugInKey : ElmerioEnginePlugInKeyBase<PlugInEnginePlugInKey> { }

    public interface IAgentFactory : IPlugInFactory<object, XElement>
    {
        string Name { get; }
    }

    public interface IAgentRepository
    {
        T GetAgent<T>(Guid agentId);
    }

    public interface IAgentEngine
    {
        IAgentRepository Repository { get; }

        void AddAgentFactory(IAgentFactory factory);
    }

    public class AgentEngine : IAgentEngine, IAgentRepository, IElmerioEnginePlugIn
    {
        private readonly Dictionary<string, IAgentFactory> _Factories = new Dictionary<string, IAgentFactory>();

        private readonly Dictionary<Guid, object> _Agents = new Dictionary<Guid, object>();

        public IAgentRepository Repository => this;

        public void AddAgentFactory(IAgentFactory factory) => _Factories.Add(factory.Name, factory);

        /// <summary>Creates an agent from its settings with the named factory; returns the agent's id.</summary>
        public Guid AddAgent(string factoryName, XElement settings)
        {
            Guid agentId = Guid.NewGuid();
            _Agents.Add(agentId, _Factories[factoryName].CreateComponent(settings));
            return agentId;
        }

        public T GetAgent<T>(Guid agentId) => (T)_Agents[agentId];

        public void Dispose() { }
    }

    public class AgentEngineAccessor : IAgentEngine
    {
        private readonly IAgentEngine _Engine;

        public AgentEngineAccessor(IDictionary<IElmerioEnginePlugInKey, IElmerioEnginePlugIn> plugIns)
        {
            _Engine = (IAgentEngine)plugIns[SingletonBase<AgentEnginePlugInKey, AgentEnginePlugInKey>.Instance];
        }

        public IAgentRepository Repository => _Engine.Repository;

        public void AddAgentFactory(IAgentFactory factory) => _Engine.AddAgentFactory(factory);
    }

    public interface IConnectorComponentRepository
    {
        void AddSchemaProvider(ISchemaProvider schemaProvider);
    }

    public class ConnectorComponentRepository : List<ISchemaProvider>, IConnectorComponentRepository
    {
        public void AddSchemaProvider(ISchemaProvider schemaProvider) => Add(schemaProvider);
    }

    public interface IConnectorEngine
    {
        void AddConnectorFactory(IMultiKeyedConnectorFactory factory);

        IConnectorComponentRepository ComponentRepository(string componentName);
    }

    public class ConnectorEngine : IConnectorEngine, IElmerioEnginePlugIn
    {
        private readonly Dictionary<string, IMultiKeyedConnectorFactory> _Factories = new Dictionary<string, IMultiKeyedConnectorFactory>();

        private readonly Dictionary<string, ConnectorComponentRepository> _Components = new Dictionary<string, ConnectorComponentRepository>();

        public void AddConnectorFactory(IMultiKeyedConnectorFactory factory) => _Factories.Add(factory.Name, factory);

        public IMultiKeyedConnectorFactory GetConnectorFactory(string name) => _Factories[name];

        public IConnectorComponentRepository ComponentRepository(string componentName) =>
            _Components.TryGetValue(componentName, out ConnectorComponentRepository component) ? component : _Components[componentName] = new ConnectorComponentRepository();

        public ISchemaProvider GetSchemaProvider(string componentName, string factoryName) => _Components[componentName].Single(provider => provider.FactoryName == factoryName);

        public void Dispose() { }
    }

    public class ConnectorEngineAccessor : IConnectorEngine
    {
        private readonly IConnectorEngine _Engine;

        public ConnectorEngineAccessor(IDictionary<IElmerioEnginePlugInKey, IElmerioEnginePlugIn> plugIns)
        {
            _Engine = (IConnectorEngine)plugIns[SingletonBase<ConnectorEnginePlugInKey, ConnectorEnginePlugInKey>.Instance];
        }

        public void AddConnectorFactory(IMultiKeyedConnectorFactory factory) => _Engine.AddConnectorFactory(factory);

        public IConnectorComponentRepository ComponentRepository(string componentName) => _Engine.ComponentRepository(componentName);
    }

    public interface IPlugInEngine
    {
        void RegisterPlugIn<TRequest, TResponse>(MethodPlugIn<TRequest, TResponse> plugIn);
    }

    public class PlugInEngine : IPlugInEngine, IElmerioEnginePlugIn
    {
        private readonly Dictionary<string, object> _PlugIns = new Dictionary<string, object>();

        public void RegisterPlugIn<TRequest, TResponse>(MethodPlugIn<TRequest, TResponse> plugIn) => _PlugIns.Add(plugIn.Name, plugIn);

        public TResponse Call<TRequest, TResponse>(string name, TRequest request) => ((MethodPlugIn<TRequest, TResponse>)_PlugIns[name]).Method(request);

        public void Dispose() { }
    }

    public class PlugInEngineAccessor : IPlugInEngine
    {
        private readonly IPlugInEngine _Engine;

        public PlugInEngineAccessor(IDictionary<IElmerioEnginePlugInKey, IElmerioEnginePlugIn> plugIns)
        {
            _Engine = (IPlugInEngine)plugIns[SingletonBase<PlugInEnginePlugInKey, PlugInEnginePlugInKey>.Instance];
        }

        public void RegisterPlugIn<TRequest, TResponse>(MethodPlugIn<TRequest, TResponse> plugIn) => _Engine.RegisterPlugIn(plugIn);
    }
}
