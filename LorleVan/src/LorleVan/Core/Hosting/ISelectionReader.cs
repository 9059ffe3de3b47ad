using System.Threading.Tasks;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// Reads the active document's current model selection. Implementations own host threading
    /// (such as a host's API thread); callers always await a plain Task.
    /// </summary>
    public interface ISelectionReader
    {
        /// <summary>Synchronous variant of <see cref="ReadAsync"/>; the host marshals to its API thread.</summary>
        SelectionSummary Read(SelectionReadOptions options = null);

        /// <summary>
        /// Preferred off the host's API thread. The host does the marshalling.
        /// </summary>
        Task<SelectionSummary> ReadAsync(SelectionReadOptions options = null);
    }
}
