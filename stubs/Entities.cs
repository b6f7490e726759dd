// Stands in for the Elmerio Identity Broker host: keys, entities and entity schemas.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValueType = Elmerio.Framework.ValueType;

namespace Elmerio.Framework
{
    public class GroupedNameValueCollectionKey
    {
        public GroupedNameValueCollectionKey(string valueName)
        {
            ValueName = valueName;
        }

        public string ValueName { get; }

        public static implicit operator GroupedNameValueCollectionKey(string valueName) => new GroupedNameValueCollectionKey(valueName);

        public override string ToString() => ValueName;

        public override bool Equals(object obj) => obj is GroupedNameValueCollectionKey other && string.Equals(ValueName, other.ValueName, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ValueName);
    }

    public interface IMultiKey<TKey> : IEnumerable<TKey> { }

    public class MultiKey<TKey> : List<TKey>, IMultiKey<TKey>
    {
        public MultiKey(IEnumerable<TKey> keys) : base(keys) { }
    }

    public class MultiKeyValue<TKey>
    {
        public MultiKeyValue(params IValue[] values)
        {
            Values = values;
        }

        public IValue[] Values { get; }

        public override bool Equals(object obj) => obj is MultiKeyValue<TKey> other && Values.SequenceEqual(other.Values);

        public override int GetHashCode() => StructuralComparisons.StructuralEqualityComparer.GetHashCode(Values);

        public static bool operator ==(MultiKeyValue<TKey> left, MultiKeyValue<TKey> right) => Equals(left, right);

        public static bool operator !=(MultiKeyValue<TKey> left, MultiKeyValue<TKey> right) => !Equals(left, right);
    }
}

namespace Elmerio.Product.IdentityBroker
{
    using Elmerio.Framework;

    public interface IEntity
    {
        MultiKeyValue<GroupedNameValueCollectionKey> GetMultiKeyValue(IMultiKey<GroupedNameValueCollectionKey> key);

        T GetValueOrDefault<T>(GroupedNameValueCollectionKey name) where T : class, IValue;
    }

    public interface IConnectorEntity : IEntity
    {
        T GetValue<T>(GroupedNameValueCollectionKey name) where T : class, IValue;

        void SetValue(GroupedNameValueCollectionKey name, IValue value);

        bool Contains(GroupedNameValueCollectionKey name);

        IValue GetValueEntry(GroupedNameValueCollectionKey name);

        IEnumerable<IValue> GetMultiValues(GroupedNameValueCollectionKey name);
    }

    public class ConnectorEntity : IConnectorEntity
    {
        private readonly Dictionary<GroupedNameValueCollectionKey, IValue> _Values = new Dictionary<GroupedNameValueCollectionKey, IValue>();

        public MultiKeyValue<GroupedNameValueCollectionKey> GetMultiKeyValue(IMultiKey<GroupedNameValueCollectionKey> key) => new MultiKeyValue<GroupedNameValueCollectionKey>(key.Select(GetValueOrDefault<IValue>).ToArray());

        public T GetValueOrDefault<T>(GroupedNameValueCollectionKey name) where T : class, IValue => _Values.TryGetValue(name, out IValue value) ? ConvertTo<T>(value) : null;

        public T GetValue<T>(GroupedNameValueCollectionKey name) where T : class, IValue => ConvertTo<T>(_Values[name]);

        public void SetValue(GroupedNameValueCollectionKey name, IValue value) => _Values[name] = value;

        public bool Contains(GroupedNameValueCollectionKey name) => _Values.ContainsKey(name);

        public IValue GetValueEntry(GroupedNameValueCollectionKey name) => _Values[name];

        public IEnumerable<IValue> GetMultiValues(GroupedNameValueCollectionKey name) => (IEnumerable<IValue>)_Values[name];

        private static T ConvertTo<T>(IValue value) where T : class, IValue =>
            value is GuidValue guid && typeof(T) == typeof(ByteValue) ? (T)(IValue)new ByteValue(guid.Value.ToByteArray()) : (T)value;
    }

    public interface IEntitySchemaFieldDefinition
    {
        GroupedNameValueCollectionKey FieldName { get; }

        ValueType ValueType { get; }

        bool MultiValued { get; }

        IValue CreateValue(object value);
    }

    public interface IEntitySchemaFieldDefinitionConfiguration : IEntitySchemaFieldDefinition
    {
        bool Key { get; set; }

        bool ReadOnly { get; set; }

        bool Required { get; set; }
    }

    public class EntitySchemaFieldDefinition : IEntitySchemaFieldDefinitionConfiguration
    {
        private static readonly Dictionary<ValueType, Type> _ValueClasses = new Dictionary<ValueType, Type>
        {
            { ValueType.String, typeof(StringValue) }, { ValueType.Integer, typeof(IntegerValue) }, { ValueType.Long, typeof(LongValue) },
            { ValueType.Boolean, typeof(BooleanValue) }, { ValueType.Date, typeof(DateValue) }, { ValueType.DateTime, typeof(TimestampValue) },
            { ValueType.Guid, typeof(GuidValue) }, { ValueType.Binary, typeof(ByteValue) },
        };

        public EntitySchemaFieldDefinition(ValueType valueType, GroupedNameValueCollectionKey fieldName)
        {
            ValueType = valueType;
            FieldName = fieldName;
        }

        public GroupedNameValueCollectionKey FieldName { get; }

        public ValueType ValueType { get; }

        public bool MultiValued => (ValueType & ValueType.MultiValue) != 0;

        public bool Key { get; set; }

        public bool ReadOnly { get; set; }

        public bool Required { get; set; }

        /// <summary>A raw value, or for a multi-valued field a sequence of them, as a value of the field's type.</summary>
        public IValue CreateValue(object value)
        {
            Type valueClass = _ValueClasses[ValueType & ~ValueType.MultiValue];
            if (!MultiValued)
            {
                return CreateSingleValue(valueClass, value);
            }

            IEnumerable<object> values = value is IEnumerable sequence && !(value is string) ? sequence.Cast<object>() : new[] { value };
            return (IValue)Activator.CreateInstance(typeof(MultiValue<>).MakeGenericType(valueClass), ValueType, values.Select(item => CreateSingleValue(valueClass, item)).ToArray());
        }

        private static IValue CreateSingleValue(Type valueClass, object value)
        {
            Type rawType = valueClass.BaseType.GetGenericArguments()[0];
            return value as IValue ?? (IValue)Activator.CreateInstance(valueClass, rawType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, rawType, CultureInfo.InvariantCulture));
        }
    }

    public interface IEntitySchema : IDictionary<GroupedNameValueCollectionKey, IEntitySchemaFieldDefinition>
    {
        IMultiKey<GroupedNameValueCollectionKey> SchemaKey { get; }
    }

    public interface IEntitySchemaConfiguration : IEntitySchema { }

    public class EntitySchemaConfiguration : Dictionary<GroupedNameValueCollectionKey, IEntitySchemaFieldDefinition>, IEntitySchemaConfiguration
    {
        public IMultiKey<GroupedNameValueCollectionKey> SchemaKey =>
            new MultiKey<GroupedNameValueCollectionKey>(Values.OfType<IEntitySchemaFieldDefinitionConfiguration>().Where(definition => definition.Key).Select(definition => definition.FieldName));
    }

    public interface IEntitySchemaConfigurationUtility
    {
        IEntitySchemaFieldDefinitionConfiguration GenerateFieldDefinition(ValueType valueType, string fieldName);
    }

    public class EntitySchemaConfigurationUtility : IEntitySchemaConfigurationUtility
    {
        public IEntitySchemaFieldDefinitionConfiguration GenerateFieldDefinition(ValueType valueType, string fieldName) => new EntitySchemaFieldDefinition(valueType, fieldName);
    }
}
