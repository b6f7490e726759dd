using System.Collections.Generic;

namespace Elmerio.Connectors.AD
{
    /// <summary>
    /// The settings of an AD connector.
    /// </summary>
    public interface IADConnectorInformation
    {
        IEnumerable<string> LargeAttributes { get; }

        string ObjectContainer { get; }

        string Filter { get; }

        string PrimaryObjectClass { get; }

        int PageSize { get; }
    }
}
