/*
 * Reads an ADConnector element into an ADConnectorInformation. Text attributes are passed through,
 * pageSize is cast to int, and largeAttributes is split into a list of names.
 */
using System;
using System.Xml.Linq;
using Elmerio.Framework;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// Reads the settings of an AD connector from its extended configuration, as in
    /// <c>&lt;ADConnector objectContainer="…" filter="…" primaryObjectClass="user" pageSize="500" largeAttributes="memberOf"/&gt;</c>.
    /// </summary>
    public class ADConnectorInformationFactory : IPlugInFactory<IADConnectorInformation, XElement>
    {
        public IADConnectorInformation CreateComponent(XElement factoryInformation)
        {
            if (factoryInformation == null)
            {
                throw new ArgumentNullException("factoryInformation");
            }

            // A missing largeAttributes becomes an empty string, so the split yields no entries
            // and the constructor's null check always passes.
            string largeAttributes = factoryInformation.AttributeValue("largeAttributes") ?? string.Empty;

            return new ADConnectorInformation(
                factoryInformation.AttributeValue("objectContainer"),
                factoryInformation.AttributeValue("filter"),
                factoryInformation.AttributeValue("primaryObjectClass"),
                (int)factoryInformation.Attribute("pageSize"),
                largeAttributes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
    }
}
