using IxlaZo.Shared.Assistant;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// A host-surface's only registration point into the shared chat client-tool loop: each surface
    /// enlists its own provider instead of branching on which surface it is.
    /// </summary>
    public interface IClientToolProvider
    {
        /// <summary>Registers handlers for exactly the client tools this surface supports.</summary>
        void Register(ClientToolDispatcher dispatcher, ClientToolHostContext context);
    }
}
