using System.Threading.Tasks;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// Captures the active view through the host's own rendering, returning host-encoded PNG bytes.
    /// A surface without view capture reports CanCapture false and throws on capture, never returning
    /// fabricated bytes.
    /// </summary>
    public interface IViewCapture
    {
        /// <summary>True when the connected host surface supports view capture.</summary>
        bool CanCapture();

        /// <summary>Captures PNG bytes on the host's API thread; the host marshals to that thread itself.</summary>
        Task<byte[]> CapturePngAsync(CaptureOptions options);
    }
}
