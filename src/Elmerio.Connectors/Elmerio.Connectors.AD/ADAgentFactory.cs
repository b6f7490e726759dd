/*
 * Builds an ADAgent from an ADAgent settings element. Server, user and password are read as text,
 * and port and ssl go through XAttribute's explicit int and bool conversions. Name matches the
 * agent name that Program passes to AddAgent.
 */
using System;
using System.Xml.Linq;
using Elmerio.Framework;
using Elmerio.Product.IdentityBroker;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// Creates <see cref="ADAgent"/> instances from their settings, as in
    /// <c>&lt;ADAgent server="localhost" port="636" ssl="true" user="…" password="…"/&gt;</c>.
    /// </summary>
    public class ADAgentFactory : IAgentFactory
    {
        public string Name
        {
            get { return "Elmerio.Agent.AD"; }
        }

        public object CreateComponent(XElement factoryInformation)
        {
            if (factoryInformation == null)
            {
                throw new ArgumentNullException("factoryInformation");
            }

            return new ADAgent(
                factoryInformation.AttributeValue("server"),
                (int)factoryInformation.Attribute("port"),
                (bool)factoryInformation.Attribute("ssl"),
                factoryInformation.AttributeValue("user"),
                factoryInformation.AttributeValue("password"));
        }
    }
}
