/*
 * Answers an XML request asking whether a user account exists: it reads the sAMAccountName,
 * agentId and rootDN attributes, fetches that agent from the engine's repository and returns the
 * agent's answer as the userExists attribute of a Response element.
 */
using System.Xml.Linq;
using System.DirectoryServices.Protocols;
using Elmerio.Framework;
using Elmerio.Product.IdentityBroker;
using Elmerio.Connectors.AD;

namespace Elmerio.Connectors.AD
{
    public class ADAgentCollector : IADAgentCollector
    {
        private readonly IAgentEngine _AgentEngine;

        public ADAgentCollector( IAgentEngine agentEngine )
        {
            this._AgentEngine = agentEngine;
        }

        public XElement CheckUserExists( XElement request )
        {
            var sAMAccountName = request.AttributeValue( "sAMAccountName" );
            var agentId = request.AttributeGuidValue( "agentId" );
            var rootDN = request.AttributeValue( "rootDN" );

            var agent = this._AgentEngine.Repository.GetAgent<IADAgent>( agentId );

            // .Result blocks this thread until the agent's check finishes.
            var result = agent.CheckUserExists(sAMAccountName, rootDN).Result;

            return new XElement( "Response" , new XAttribute( "userExists" , result.ToString( System.Globalization.CultureInfo.InvariantCulture )  ) );
        }
    }
}
