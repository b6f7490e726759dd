/*
 * Pairs the distinguished name of an entry to add with its attributes, each attribute name mapped
 * to a sequence of values, so single- and multi-valued attributes share one shape.
 */
using System;
using System.Collections.Generic;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// An entry to add: its distinguished name and its attributes.
    /// </summary>
    public class AddEntryIntruction
    {
        /// <summary>
        /// Only attributes is checked for null; dn is accepted even when null.
        /// </summary>
        public AddEntryIntruction(string dn, IDictionary<string, IEnumerable<object>> attributes)
        {
            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }

            DN = dn;
            // The dictionary is kept by reference, so the caller's later changes to it show
            // through Attributes.
            Attributes = attributes;
        }

        public string DN { get; private set; }

        public IDictionary<string, IEnumerable<object>> Attributes { get; private set; }
    }
}
