/*
 * Turns a multi-valued framework value into a sequence of strings. The constructor registers one
 * converter per supported value type, keyed by the element type combined with the MultiValue flag.
 * Transform picks the converter matching the value's ValueType and returns its lazy sequence. In
 * that sequence each element is cast to the matching MultiValue type and formatted by one shared
 * ValueToStringValueAdapter.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Elmerio.Framework;
using Elmerio.Framework.DesignPatterns;
using ValueType = Elmerio.Framework.ValueType;

namespace Elmerio.Connectors.AD
{
    public class MultiValueToStringAdapter : IValueAdapter<IEnumerable<string>, IValue>
    {
        /// <summary>
        /// One instance formats every element of every value passed to this adapter.
        /// </summary>
        private readonly ValueToStringValueAdapter _Adapter = new ValueToStringValueAdapter();
        /// <summary>
        /// Keys are exact flag combinations, so a single value or an unregistered combination finds
        /// no entry.
        /// </summary>
        private readonly IDictionary<ValueType, Func<IValue, IEnumerable<string>>> _TypeConverters = new Dictionary<ValueType, Func<IValue, IEnumerable<string>>>();

        public MultiValueToStringAdapter()
        {
            _TypeConverters.Add(ValueType.String | ValueType.MultiValue, ConvertFromMultivalueString);
            _TypeConverters.Add(ValueType.Integer | ValueType.MultiValue, ConvertFromMultivalueInteger);
            _TypeConverters.Add(ValueType.Long | ValueType.MultiValue, ConvertFromMultivalueLong);
            _TypeConverters.Add(ValueType.Boolean | ValueType.MultiValue, ConvertFromMultivalueBoolean);
            _TypeConverters.Add(ValueType.Date | ValueType.MultiValue, ConvertFromMultivalueDate);
            _TypeConverters.Add(ValueType.Guid | ValueType.MultiValue, ConvertFromMultivalueGuid);
        }

        #region IValueAdapter<IEnumerable<string>,IValue>

        public IEnumerable<string> Transform(IValue sourceValue)
        {
            // The lookup runs eagerly: an unregistered ValueType throws KeyNotFoundException from
            // the indexer here, before anything is enumerated.
            var converter = _TypeConverters[sourceValue.ValueType];

            return converter.Invoke(sourceValue);
        }

        #endregion

        private IEnumerable<string> ConvertFromMultivalueString(IValue sourceValue)
        {
            // This is an iterator body, so the cast and the loop run only when the caller starts
            // enumerating; a mismatched runtime type throws InvalidCastException at the first
            // MoveNext, not in Transform.
            MultiValue<StringValue> castSourceValue = (MultiValue<StringValue>)sourceValue;

            foreach (var value in castSourceValue.Value)
            {
                // Each element goes through the shared adapter and its result is cast to string;
                // enumerating the sequence again re-reads Value and formats every element again.
                yield return (string) _Adapter.Transform(value);
            }
        }

        private IEnumerable<string> ConvertFromMultivalueInteger(IValue sourceValue)
        {
            MultiValue<IntegerValue> castSourceValue = (MultiValue<IntegerValue>)sourceValue;

            foreach (var value in castSourceValue.Value)
            {
                yield return (string)_Adapter.Transform(value);
            }
        }

        private IEnumerable<string> ConvertFromMultivalueLong(IValue sourceValue)
        {
            MultiValue<LongValue> castSourceValue = (MultiValue<LongValue>)sourceValue;

            foreach (var value in castSourceValue.Value)
            {
                yield return (string)_Adapter.Transform(value);
            }
        }

        private IEnumerable<string> ConvertFromMultivalueBoolean(IValue sourceValue)
        {
            MultiValue<BooleanValue> castSourceValue = (MultiValue<BooleanValue>)sourceValue;

            foreach (var value in castSourceValue.Value)
            {
                yield return (string)_Adapter.Transform(value);
            }
        }

        private IEnumerable<string> ConvertFromMultivalueDate(IValue sourceValue)
        {
            MultiValue<DateValue> castSourceValue = (MultiValue<DateValue>)sourceValue;

            foreach (var value in castSourceValue.Value)
            {
                yield return (string)_Adapter.Transform(value);
            }
        }

        private IEnumerable<string> ConvertFromMultivalueGuid(IValue sourceValue)
        {
            MultiValue<GuidValue> castSourceValue = (MultiValue<GuidValue>)sourceValue;

            foreach (var value in castSourceValue.Value)
            {
                yield return (string)_Adapter.Transform(value);
            }
        }
    }
}
