/*
 * Holds one AD connector's settings as ADConnectorInformationFactory parses them; each value is
 * set once in the constructor and has a private setter.
 */
using System;
using System.Collections.Generic;

namespace Elmerio.Connectors.AD
{
    public class ADConnectorInformation : IADConnectorInformation
    {
        /// <summary>
        /// Only largeAttributes is checked for null; the other strings may be null, and pageSize is
        /// not range-checked.
        /// </summary>
        public ADConnectorInformation(string objectContainer, string filter, string primaryObjectClass, int pageSize, IEnumerable<string> largeAttributes)
        {
            if (largeAttributes == null)
            {
                throw new ArgumentNullException("largeAttributes");
            }

            ObjectContainer = objectContainer;
            Filter = filter;
            PrimaryObjectClass = primaryObjectClass;
            PageSize = pageSize;
            // The sequence is stored as given without copying; the factory passes the array that
            // Split returns.
            LargeAttributes = largeAttributes;
        }

        public IEnumerable<string> LargeAttributes { get; private set; }

        public string ObjectContainer { get; private set; }

        public string Filter { get; private set; }

        public string PrimaryObjectClass { get; private set; }

        public int PageSize { get; private set; }
    }
}
