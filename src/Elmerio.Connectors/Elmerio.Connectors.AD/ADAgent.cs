/*
 * Runs searches, adds, modifies, deletes, password sets and lookups against an Active Directory
 * server over one LDAP connection. Each public method builds a System.DirectoryServices.Protocols
 * request and hands it to SendAsync, which runs the blocking SendRequest on a thread-pool task.
 * ReadEntryAsync does a base-scope read of a single entry; the add, GUID lookup and
 * ranged-attribute methods all use it. The batch add and delete methods catch each entry's
 * exception and report it, so one failure does not stop the others. The remaining methods let
 * exceptions reach the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Elmerio.Framework;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// An agent that talks LDAP to an Active Directory.
    /// </summary>
    public class ADAgent : IADAgent
    {
        /// <summary>
        /// Every request from every method goes through this one connection, which the constructor
        /// configures once.
        /// </summary>
        private readonly LdapConnection _Connection;

        public ADAgent(string server, int port, bool ssl, string user, string password)
        {
            // Only server is checked for null; port and credentials are passed on exactly as
            // given.
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            // AuthType.Basic makes the bind a simple LDAP bind with the given user name and
            // password.
            _Connection = new LdapConnection(new LdapDirectoryIdentifier(server, port), new NetworkCredential(user, password), AuthType.Basic);
            // LDAP v3 is needed for controls such as the paged-results control that
            // GetEntriesAsync adds.
            _Connection.SessionOptions.ProtocolVersion = 3;
            // This turns on LDAPS on the given port; it does not start TLS on a plain connection.
            _Connection.SessionOptions.SecureSocketLayer = ssl;
        }

        /// <summary>
        /// Searches the container for the entries of the primary object class that match the filter; page by page where asked (the full import).
        /// </summary>
        public async Task<IEnumerable<SearchResultEntry>> GetEntriesAsync(string container, string filter, int pageSize, IEnumerable<string> attributes, string primaryObjectClass, bool pagedSearch, CancellationToken cancellationToken)
        {
            // With class "user" and filter "(cn=a*)", the search filter becomes
            // "(&(objectClass=user)(cn=a*))". An empty filter gives "(&(objectClass=user))". Both
            // values are inserted unescaped, and the subtree scope covers the container and
            // everything under it.
            var request = new SearchRequest(container, string.Format("(&(objectClass={0}){1})", primaryObjectClass, filter), SearchScope.Subtree, attributes.ToArray());
            // The control is created even when paging is off, because the loop below reads its
            // Cookie. With no paging, no cookie comes back, so the loop runs only once.
            var paging = new PageResultRequestControl(pageSize);
            if (pagedSearch)
            {
                // The same request object is sent for every page, so setting paging.Cookie changes
                // the control already in request.Controls and asks for the next page.
                request.Controls.Add(paging);
            }

            var entries = new List<SearchResultEntry>();
            do
            {
                // Cancellation is checked only between pages; a page request already in flight is
                // not interrupted.
                cancellationToken.ThrowIfCancellationRequested();
                var response = (SearchResponse)await SendAsync(request);
                entries.AddRange(response.Entries.Cast<SearchResultEntry>());
                // A missing control or an empty cookie from the server ends the loop.
                // SingleOrDefault throws if a response carries more than one paging control.
                paging.Cookie = response.Controls.OfType<PageResultResponseControl>().Select(control => control.Cookie).SingleOrDefault() ?? new byte[0];
            }
            while (paging.Cookie.Length > 0);

            // Every page is gathered in memory before anything is returned.
            return entries;
        }

        /// <summary>
        /// Adds the entries; gives the objectGUID of each new entry, or the exception that its add ended in.
        /// </summary>
        public async Task<IEnumerable<Tuple<Guid, Exception>>> AddEntriesAsync(IEnumerable<AddEntryIntruction> instructions, IEnumerable<string> schemaAttributes, string primaryObjectClass)
        {
            // There is one result per instruction, in the same order as the input.
            var results = new List<Tuple<Guid, Exception>>();

            foreach (AddEntryIntruction instruction in instructions)
            {
                try
                {
                    var request = new AddRequest(instruction.DN);
                    // The "dn" key is skipped because the DN is already the target of the request.
                    // Keys not in schemaAttributes are dropped without error.
                    foreach (var attribute in instruction.Attributes.Where(attribute => attribute.Key != "dn" && schemaAttributes.Contains(attribute.Key)))
                    {
                        request.Attributes.Add(new DirectoryAttribute(attribute.Key, attribute.Value.ToArray()));
                    }

                    // This test looks at the instruction's own attributes, not at what passed the
                    // schema filter. So an objectClass key that the filter dropped still keeps the
                    // primary class from being added.
                    if (!instruction.Attributes.ContainsKey("objectClass"))
                    {
                        request.Attributes.Add(new DirectoryAttribute("objectClass", primaryObjectClass));
                    }

                    await SendAsync(request);

                    // The new entry is read back by DN to get the GUID the server assigned. If the
                    // add succeeds but this read fails, the result holds the exception with
                    // Guid.Empty.
                    SearchResultEntry entry = await ReadEntryAsync(instruction.DN, "objectGUID");
                    results.Add(Tuple.Create(new Guid((byte[])entry.Attributes["objectGUID"].GetValues(typeof(byte[]))[0]), (Exception)null));
                }
                catch (Exception ex)
                {
                    // A failed instruction does not stop the rest; Guid.Empty marks that no GUID
                    // is known.
                    results.Add(Tuple.Create(Guid.Empty, ex));
                }
            }

            return results;
        }

        public async Task UpdateEntryAttributesAsync(string dn, IDictionary<string, IEnumerable<object>> attributes)
        {
            var request = new ModifyRequest(dn);
            foreach (var attribute in attributes)
            {
                // Replace swaps all current values for these ones; under LDAP replace rules, an
                // empty value list removes the attribute.
                var modification = new DirectoryAttributeModification { Name = attribute.Key, Operation = DirectoryAttributeOperation.Replace };
                foreach (object value in attribute.Value)
                {
                    // A value is a string or a byte[]: the collection's own Add takes either.
                    ((IList)modification).Add(value);
                }

                // All attributes go into one modify request, which the server applies as a whole
                // or rejects as a whole.
                request.Modifications.Add(modification);
            }

            // Unlike the batch add and delete, this method lets any failure reach the caller.
            await SendAsync(request);
        }

        public async Task DeleteEntriesAsync(IEnumerable<string> dns, Action<string, Exception> failed, Action succeededProgress, Action failedProgress)
        {
            // Deletes are sent one at a time, in input order.
            foreach (string dn in dns)
            {
                try
                {
                    await SendAsync(new DeleteRequest(dn));
                }
                catch (Exception ex)
                {
                    // For each dn, exactly one of the two progress callbacks runs: failed and then
                    // failedProgress here, or succeededProgress below.
                    failed(dn, ex);
                    failedProgress();
                    continue;
                }

                succeededProgress();
            }
        }

        public async Task<StringValue> LookupDNFromObjectGUIDAsync(byte[] objectGuid)
        {
            // The "<GUID=...>" form lets AD use the GUID as the search base. The "1.1" attribute
            // asks for no attributes, only the DN. Guid(byte[]) throws unless it gets exactly 16
            // bytes.
            SearchResultEntry entry = await ReadEntryAsync(string.Format("<GUID={0}>", new Guid(objectGuid)), "1.1");

            return entry.DistinguishedName;
        }

        public async Task SetPasswordAsync(StringValue dn, byte[] password)
        {
            // The bytes are written to unicodePwd as given, so they must already be in the quoted
            // UTF-16LE form that ADHelpers.PreparePassword produces.
            await SendAsync(new ModifyRequest((string)dn, DirectoryAttributeOperation.Replace, "unicodePwd", password));
        }

        public async Task<bool> CheckUserExists(string sAMAccountName, string rootDN)
        {
            // Escaping makes *, ( and ) in the name match literally; rootDN is used raw. Only the
            // count of entries matters, so "1.1" asks for no attributes.
            var response = (SearchResponse)await SendAsync(new SearchRequest(rootDN, string.Format("(&(objectClass=user)(sAMAccountName={0}))", ADHelpers.EscapeFilterValue(sAMAccountName)), SearchScope.Subtree, "1.1"));

            return response.Entries.Count > 0;
        }

        /// <summary>
        /// Reads all values of an attribute by ranged retrieval (attribute;range=N-*), until the last range.
        /// </summary>
        public async Task<IEnumerable<object>> LargeAttributeRetrieve(string dn, string attributeName)
        {
            var values = new List<object>();
            var start = 0;

            while (true)
            {
                // Suppose an attribute has 3000 values. The server first answers
                // "member;range=0-1499", so the next start is 1500. It then answers
                // "member;range=1500-*", and the loop stops.
                string rangedName = string.Format(CultureInfo.InvariantCulture, "{0};range={1}-*", attributeName, start);
                SearchResultEntry entry = await ReadEntryAsync(dn, rangedName);
                // Only one attribute is requested, so only the first one returned is used. A null
                // result, meaning nothing was returned for this range, ends the loop.
                DirectoryAttribute attribute = entry.Attributes.Values.Cast<DirectoryAttribute>().FirstOrDefault();
                if (attribute == null)
                {
                    return values;
                }

                // All values are read as strings.
                values.AddRange(attribute.GetValues(typeof(string)));

                // The text after the last '-' is the end index. A name with no range means the
                // server sent the whole attribute, so it counts as "*".
                string end = attribute.Name.Contains(";range=", StringComparison.OrdinalIgnoreCase) ? attribute.Name.Substring(attribute.Name.LastIndexOf('-') + 1) : "*";
                if (end == "*")
                {
                    return values;
                }

                // The next request starts one past the last index received; an end index that is
                // not a number makes int.Parse throw.
                start = int.Parse(end, CultureInfo.InvariantCulture) + 1;
            }
        }

        private async Task<SearchResultEntry> ReadEntryAsync(string dn, string attribute)
        {
            var response = (SearchResponse)await SendAsync(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attribute));

            // A DN that does not exist gives a noSuchObject result, which SendRequest raises as an
            // exception before this line is reached.
            return response.Entries[0];
        }

        private Task<DirectoryResponse> SendAsync(DirectoryRequest request)
        {
            // SendRequest is synchronous, so Task.Run moves it off the caller's thread. No
            // cancellation token is passed, so a send cannot be cancelled.
            return Task.Run(() => _Connection.SendRequest(request));
        }
    }
}
