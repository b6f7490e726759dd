/*
 * Turns LDAP attribute values into entity values by the schema field's value type.
 * AddValueToEntity asks the attribute for bytes or for strings, ConvertValue maps each value to a
 * Guid, SID text, int, long, bool, UTC DateTime or plain text, and null results are dropped.
 * Whatever remains is set on the field as one value or as all of them.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using Elmerio.Framework;
using Elmerio.Product.IdentityBroker;
using ValueType = Elmerio.Framework.ValueType;

namespace Elmerio.Connectors.AD
{
    public static class LDAPValueTypeOperations
    {
        /// <summary>
        /// Sets the values of an LDAP attribute, in the type of its schema field, on an entity.
        /// </summary>
        public static void AddValueToEntity(IConnectorEntity entity, IEntitySchemaFieldDefinition field, DirectoryAttribute attribute)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            if (field == null)
            {
                throw new ArgumentNullException("field");
            }

            if (attribute == null)
            {
                throw new ArgumentNullException("attribute");
            }

            // The MultiValue flag is cleared so that the switch below compares only the base type,
            // and whether to keep many values comes from field.MultiValued.
            ValueType valueType = field.ValueType & ~ValueType.MultiValue;
            // Only Guid-typed fields and the objectSid field are read as bytes; every other
            // attribute is asked for as strings.
            bool binary = valueType == ValueType.Guid || field.FieldName.Equals((GroupedNameValueCollectionKey)ADUserFields.ObjectSidField);

            object[] values = attribute.GetValues(binary ? typeof(byte[]) : typeof(string))
                .Select(value => ConvertValue(valueType, value))
                .Where(value => value != null)
                .ToArray();

            // With no values left, the entity's field is not touched at all, rather than cleared.
            if (values.Length > 0)
            {
                // A single-valued field keeps only the first converted value, and the rest are
                // ignored.
                entity.SetValue(field.FieldName, field.CreateValue(field.MultiValued ? values : values[0]));
            }
        }

        private static object ConvertValue(ValueType valueType, object value)
        {
            if (value is byte[] bytes)
            {
                // Only objectSid reaches here with bytes when the type is not Guid; new
                // Guid(bytes) throws ArgumentException unless there are exactly 16 bytes.
                return valueType == ValueType.Guid ? new Guid(bytes) : ConvertSid(bytes);
            }

            var text = (string)value;
            switch (valueType)
            {
                case ValueType.Integer:
                    // Text that doesn't parse throws FormatException or OverflowException out of
                    // AddValueToEntity.
                    return int.Parse(text, CultureInfo.InvariantCulture);

                case ValueType.Long:
                    return long.Parse(text, CultureInfo.InvariantCulture);

                case ValueType.Boolean:
                    // LDAP writes booleans as TRUE or FALSE; the comparison is exact, so any other
                    // text, even "true", gives false.
                    return text == "TRUE";

                case ValueType.Date:
                case ValueType.DateTime:
                    return ConvertTime(text);

                default:
                    return text;
            }
        }

        /// <summary>
        /// A GeneralizedTime, or a FILETIME integer such as pwdLastSet's (0: no value), as a UTC time.
        /// </summary>
        private static object ConvertTime(string text)
        {
            if (text.EndsWith("Z", StringComparison.Ordinal))
            {
                // Only the first 14 characters, yyyyMMddHHmmss, are parsed, so a fraction such as
                // ".0" before the Z is dropped; the two flags give a DateTime of Kind Utc, and
                // shorter text throws.
                return DateTime.ParseExact(text.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }

            long fileTime = long.Parse(text, CultureInfo.InvariantCulture);
            // A FILETIME counts 100-nanosecond intervals; values that are negative or beyond
            // DateTime's range make FromFileTimeUtc throw ArgumentOutOfRangeException.
            return fileTime == 0 ? null : (object)DateTime.FromFileTimeUtc(fileTime);
        }

        /// <summary>
        /// A security identifier's bytes as S-1-… text.
        /// </summary>
        private static string ConvertSid(byte[] sid)
        {
            // Byte 0 is the revision and byte 1 the sub-authority count; bytes 2–7 form a
            // big-endian authority, folded in here one byte at a time: 00 00 00 00 00 05 gives 5.
            long authority = sid.Skip(2).Take(6).Aggregate(0L, (total, part) => (total << 8) | part);
            // Sub-authorities are 4-byte values from byte 8 on; BitConverter reads them in machine
            // order, so bytes 15 00 00 00 give 21 on a little-endian machine. An array shorter
            // than the count claims makes this throw.
            var subAuthorities = Enumerable.Range(0, sid[1]).Select(index => BitConverter.ToUInt32(sid, 8 + (4 * index)));

            // With revision 1, authority 5 and a first sub-authority of 21, the joined text starts
            // "S-1-5-21".
            return string.Join("-", new object[] { "S", sid[0], authority }.Concat(subAuthorities.Cast<object>()));
        }
    }
}
