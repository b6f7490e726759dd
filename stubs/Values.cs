// Stands in for the Elmerio Identity Broker host (Elmerio.Framework): the values that connectors read and write.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Elmerio.Framework
{
    public enum ValueType { String = 1, Integer = 2, Long = 3, Boolean = 4, Date = 5, DateTime = 6, Guid = 7, Binary = 8, MultiValue = 0x100 }

    public static class FieldType
    {
        public const ValueType Timestamp = ValueType.DateTime, Date = ValueType.Date;
    }

    public interface IValue
    {
        ValueType ValueType { get; }
    }

    public abstract class ValueBase<T> : IValue
    {
        protected ValueBase(T value, ValueType valueType)
        {
            Value = value;
            ValueType = valueType;
        }

        public T Value { get; }

        public ValueType ValueType { get; }

        public override bool Equals(object obj) => obj is ValueBase<T> other && other.ValueType == ValueType && StructuralComparisons.StructuralEqualityComparer.Equals(Value, other.Value);

        public override int GetHashCode() => StructuralComparisons.StructuralEqualityComparer.GetHashCode(Value);

        public override string ToString() => Value switch
        {
            bool flag => flag ? "TRUE" : "FALSE",
            DateTime time => time.ToUniversalTime().ToString("yyyyMMddHHmmss'.0Z'", CultureInfo.InvariantCulture),
            byte[] bytes => Convert.ToBase64String(bytes),
            _ => Convert.ToString(Value, CultureInfo.InvariantCulture),
        };
    }

    public class StringValue : ValueBase<string>
    {
        public StringValue(string value) : base(value, ValueType.String) { }

        public static implicit operator StringValue(string value) => value == null ? null : new StringValue(value);

        public static explicit operator string(StringValue value) => value?.Value;
    }

    public class IntegerValue : ValueBase<int> { public IntegerValue(int value) : base(value, ValueType.Integer) { } }

    public class LongValue : ValueBase<long> { public LongValue(long value) : base(value, ValueType.Long) { } }

    public class BooleanValue : ValueBase<bool> { public BooleanValue(bool value) : base(value, ValueType.Boolean) { } }

    public class DateValue : ValueBase<DateTime> { public DateValue(DateTime value) : base(value, ValueType.Date) { } }

    public class TimestampValue : ValueBase<DateTime> { public TimestampValue(DateTime value) : base(value, ValueType.DateTime) { } }

    public class ByteValue : ValueBase<byte[]> { public ByteValue(byte[] value) : base(value, ValueType.Binary) { } }

    public class GuidValue : ValueBase<Guid>
    {
        public GuidValue(Guid value) : base(value, ValueType.Guid) { }

        public static implicit operator GuidValue(Guid value) => new GuidValue(value);
    }

    public class MultiValue<T> : ValueBase<T[]>, IEnumerable<IValue> where T : IValue
    {
        public MultiValue(ValueType valueType, IEnumerable<IValue> values) : base(values.Cast<T>().ToArray(), valueType) { }

        public IEnumerator<IValue> GetEnumerator() => Value.Cast<IValue>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ValueToStringValueAdapter : DesignPatterns.IValueAdapter<StringValue, IValue>
    {
        public StringValue Transform(IValue sourceValue) => sourceValue?.ToString();
    }
}

namespace Elmerio.Framework.DesignPatterns
{
    public interface IValueAdapter<TTarget, TSource>
    {
        TTarget Transform(TSource sourceValue);
    }
}
