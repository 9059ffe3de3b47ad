using System.Collections.Generic;
using System.Threading.Tasks;
using IxlaZo.Shared.Assistant;

namespace LorleVan.Core.Hosting
{
    /// <summary>Which camera posture clash navigation uses.</summary>
    public enum ClashCameraMode
    {
        /// <summary>Fit the camera to the clashing elements' combined bounds.</summary>
        FitToElements,

        /// <summary>Reproduce the authored coordination-view camera.</summary>
        CoordinatorView,
    }

    /// <summary>Outcome of a coordination re-check run through a host.</summary>
    public enum ClashVerificationOutcome
    {
        /// <summary>
        /// Undetermined is what a host that cannot recheck reports, never Clear.
        /// </summary>
        Undetermined,
        StillClashing,
        Clear,
    }

    /// <summary>
    /// Coordination clash navigation routed through the host's active document. Implementations own
    /// host threading (such as a host's transaction and control marshalling); callers always await a plain Task.
    /// Every method must return a result of work the host verified, never a claim of success.
    /// </summary>
    public interface IClashNavigator
    {
        /// <summary>Focuses one card's clash, resolving its element references in the given order.</summary>
        Task<ClashFocusResult> ShowClashAsync(ClashCardDto card, ClashFocusOptions options);

        /// <summary>Focuses one or more cards' clashes, resolving every reference across the whole batch first.</summary>
        Task<ClashFocusResult> ShowClashesAsync(
            IReadOnlyList<ClashCardDto> cards,
            ClashFocusOptions options);

        /// <summary>
        /// Selects clashing elements per card without moving the camera, one card at a time so no two
        /// clashes' elements are ever selected together. Returns the number of cards whose elements
        /// were actually selected; throws <see cref="HostApiException"/> when no host document is active
        /// or nothing could be selected in the model.
        /// </summary>
        Task<int> SelectClashElementsAsync(IReadOnlyList<ClashCardDto> cards);

        /// <summary>Puts the active document's 3D view back to its baseline camera posture.</summary>
        Task ResetViewAsync();

        /// <summary>
        /// Returns the GUID of the clash the user is currently focused on, or <see langword="null"/>
        /// when there is none or this platform cannot query it.
        /// </summary>
        string GetActiveClashGuid();
    }

    /// <summary>
    /// Optional contract for coordination re-checks run through a host. A host that cannot recheck
    /// reports undetermined rather than success.
    /// </summary>
    public interface IClashVerifier
    {
        /// <summary>
        /// A host without a recheck must answer Undetermined rather than Clear.
        /// </summary>
        Task<ClashVerification> VerifyAsync(ClashCardDto card);
    }
}
