using System.Text;

namespace Elmerio.Connectors.AD
{
    public static class ADHelpers
    {
        /// <summary>
        /// A password as AD's unicodePwd takes it: quoted, in UTF-16LE.
        /// </summary>
        public static byte[] PreparePassword(string password)
        {
            // The quotes are encoded with the password at 2 bytes per char, so "ab" gives 8 bytes.
            return Encoding.Unicode.GetBytes("\"" + password + "\"");
        }

        /// <summary>
        /// A value escaped for an LDAP search filter (RFC 4515): \, *, (, ) and NUL as \hh.
        /// </summary>
        public static string EscapeFilterValue(string value)
        {
            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                // This gives two lowercase hex digits, so '*' becomes \2a. A null value throws.
                escaped.Append(c is '\\' or '*' or '(' or ')' or '\0' ? string.Format("\\{0:x2}", (int)c) : c.ToString());
            }

            return escaped.ToString();
        }
    }
}
