using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NLog;

namespace LorleVan.Revit.Commands;

/// <summary>The ribbon commands — workspace, sign in/out, Dashboard, Help, Report a bug.
/// Failures are logged and reported back to Revit.</summary>
public abstract class LorleVanCommand : IExternalCommand
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            Logger.Debug("Command {Command}", GetType().Name);
            // Run receives only the UI application; the transaction attribute on each subclass is
            // ReadOnly.
            Run(commandData.Application);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Command {Command} failed", GetType().Name);
            // The exception text goes back to Revit as the failure message.
            message = ex.Message;
            return Result.Failed;
        }
    }

    protected abstract void Run(UIApplication application);

    /// <summary>
    /// Silently does nothing when the pane id is not registered.
    /// </summary>
    protected static void ShowPane(UIApplication application)
        => application.GetDockablePane(LorleVanRevitApp.PaneId)?.Show();
}

/// <summary>Dashboard — opens the clash sets page in the browser.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class DashboardCommand : LorleVanCommand
{
    protected override void Run(UIApplication application)
        => Ui.RevitDockView.OpenWeb("/my/clash-sets");
}

[Transaction(TransactionMode.ReadOnly)]
public sealed class ShowWorkspaceCommand : LorleVanCommand
{
    protected override void Run(UIApplication application) => ShowPane(application);
}

/// <summary>Sign in — shows the docked workspace.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class SignInCommand : LorleVanCommand
{
    protected override void Run(UIApplication application) => ShowPane(application);
}

[Transaction(TransactionMode.ReadOnly)]
public sealed class SignOutCommand : LorleVanCommand
{
    protected override void Run(UIApplication application)
    {
        var account = LorleVanRevitApp.Instance?.Account;
        if (account is not null)
        {
            // Sign-out is started but not awaited, so its errors are not caught here and the pane
            // shows before it finishes.
            _ = account.SignOutAsync();
        }

        ShowPane(application);
    }
}

/// <summary>Help — opens the help page in the browser.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class HelpCommand : LorleVanCommand
{
    protected override void Run(UIApplication application) => Ui.RevitDockView.OpenWeb("/help");
}

/// <summary>Report a bug — opens the contact page in the browser.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class ReportBugCommand : LorleVanCommand
{
    protected override void Run(UIApplication application) => Ui.RevitDockView.OpenWeb("/contact");
}
