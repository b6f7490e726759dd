/*
 * Declares the LDAP operations an AD agent offers on directory entries, addressed by distinguished
 * name or, for lookup, by objectGUID bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elmerio.Framework;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// An agent that talks LDAP to an Active Directory.
    /// </summary>
    public interface IADAgent
    {
        Task UpdateEntryAttributesAsync(string dn, IDictionary<string, IEnumerable<object>> attributes);

        Task DeleteEntriesAsync(IEnumerable<string> dns, Action<string, Exception> failed, Action succeededProgress, Action failedProgress);

        /// <summary>
        /// Takes the raw objectGUID bytes, the same form in which AddValueToEntity reads Guid-typed
        /// attributes before converting them.
        /// </summary>
        Task<StringValue> LookupDNFromObjectGUIDAsync(byte[] objectGuid);

        Task SetPasswordAsync(StringValue dn, byte[] password);

        /// <summary>
        /// Returns a Task&lt;bool&gt; although its name has no Async suffix.
        /// </summary>
        Task<bool> CheckUserExists(string sAMAccountName, string rootDN);
    }
}
