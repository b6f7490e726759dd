using System.Xml.Linq;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// Answers questions about the directory behind an AD agent.
    /// </summary>
    public interface IADAgentCollector
    {
        XElement CheckUserExists(XElement request);
    }
}
