using Autodesk.Revit.UI;
using LorleVan.Core.Hosting;
using LorleVan.Revit.Hosting;
using LorleVan.Revit.Tools;
using NLog;

namespace LorleVan.Revit.Dock;

/// <summary>
/// Captures the ACTIVE Revit VIEW for the chat's visual feedback. Renders through the
/// Revit API executor, and returns <c>null</c> when there is no document or the view cannot be
/// exported — the chat then simply sends no image.
/// </summary>
internal sealed class RevitViewCapture : IViewCapture
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly RevitHostSession _session;
    private readonly RevitApiExecutor _executor;

    public RevitViewCapture(RevitHostSession session, RevitApiExecutor executor)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
    }

    /// <summary>
    /// Only checks that a document is open; Export still returns null for family documents, so true
    /// here does not promise an image.
    /// </summary>
    public bool CanCapture() => _session.ActiveDocument is not null;

    public async Task<byte[]?> CapturePngAsync(CaptureOptions options)
    {
        // exporting a view writes a file, so it runs through the Revit API executor.
        try
        {
            return await _executor.InvokeAsync(application => Export(application)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown inside Export, becomes a warning and a null image
            // so the chat can still send its message.
            Logger.Warn(ex, "Capturing the active Revit view failed");
            return null;
        }
    }

    private static byte[]? Export(UIApplication application)
    {
        var uiDocument = application.ActiveUIDocument;
        var document = uiDocument?.Document;
        // Family documents are refused as well as a missing document, so both give null rather
        // than an image.
        if (document is null || document.IsFamilyDocument)
        {
            return null;
        }

        var path = RevitToolProvider.ExportActiveView(uiDocument!);
        if (path is null)
        {
            return null;
        }

        try
        {
            return File.ReadAllBytes(path);
        }
        finally
        {
            // Deletes the whole folder around the exported file, after the bytes are read, even
            // when reading throws.
            TryDelete(Path.GetDirectoryName(path));
        }
    }

    private static void TryDelete(string? directory)
    {
        try
        {
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                // A failed delete is swallowed so cleanup never replaces the image or the read
                // error.
                Directory.Delete(directory, true);
            }
        }
        catch (Exception)
        {
        }
    }
}
