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
            return Encoding.Unicode.GetBytes("\"" + password + "\"");
        }
    }
}
