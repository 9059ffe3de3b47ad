using Autodesk.Revit.UI;
using LorleVan.Core.Hosting;

namespace LorleVan.Revit.Hosting;

/// <summary>
/// Runs work on Revit's API thread from any thread: the work waits in a
/// <see cref="HostWorkQueue{TContext}"/> until Revit raises the external event, whose handler drains
/// the queue. Work that Revit cannot take in time (an edit mode or a dialog is open) fails with
/// <see cref="HostBusyException"/>.
/// </summary>
internal sealed class RevitApiExecutor : IExternalEventHandler
{
    private readonly HostWorkQueue<UIApplication> _queue;
    private readonly ExternalEvent _event;

    public RevitApiExecutor()
    {
        // Created during OnStartup, the one place Revit accepts a new external event.
        _event = ExternalEvent.Create(this);
        _queue = new HostWorkQueue<UIApplication>(() => _event.Raise(), HostWorkQueue<UIApplication>.DefaultTimeout,
            LorleVan.Core.Tools.ModelToolText.Busy);
    }

    /// <summary>Work still waiting for Revit.</summary>
    public int Pending => _queue.Pending;

    public Task<T> InvokeAsync<T>(Func<UIApplication, T> work) => _queue.Enqueue(work);

    public void Execute(UIApplication app) => _queue.Drain(app);

    public string GetName() => "LorleVan API executor";
}
