using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LorleVan.Core.Inbox;
using LorleVan.Shared.Models;
using LorleVan.UI.Wpf.Chat;
using LorleVan.UI.Wpf.Themes;
using IxlaZo.Shared.Assistant;
using NLog;

namespace LorleVan.UI.Wpf.Inbox;

/// <summary>
/// The Inbox workspace - a hosted subview, coexisting with <see cref="AssistantChatView"/> under
/// the shell's workspace switch (D2): a header with the filter bar, then the list of clashes reusing
/// the chat's own step-card template.
/// <para>Deliberately separate from the chat's host: the chat also serves as the Jira detail pane, so
/// the one consumer hiding the filter chips would hide them here too. Wrapping a shared chat view in a
/// flag would also couple the two directions - an inbox card's "Ask AI" would start a host that the
/// workspace switch had left behind. The inbox's card actions open the <i>other</i> surface instead
/// (load the model to view it, or to change it), so the flag form is the wrong shape as well as the
/// wrong reach.</para>
/// </summary>
public partial class ClashInboxView : UserControl
{
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    // Which saved view the inline name row is renaming - null while it is saving a new one
    private string _renamingViewId;
    // True while a save or rename of the name row is awaiting
    private bool _savingViewName;

    public ClashInboxView()
    {
        InitializeComponent();
        // The client paginates locally, so the pull happens here rather than in the
        // list - which is why the shared list needs no client knowledge.
        cardList.CardsLoadMoreRequested += list => Run(() => Presenter?.LoadMoreAsync() ?? Task.CompletedTask);
        cardList.CardsRefreshRequested += RunRefresh;
    }

    /// <summary>The scope chips' model option - shown only where there is a loaded model to scope to.</summary>
    public bool ShowsHostModel
    {
        // All three chips share one visibility, so reading any one of them reports the setting.
        get => thisModelChip.Visibility == Visibility.Visible;
        set
        {
            var v = value ? Visibility.Visible : Visibility.Collapsed;
            thisModelChip.Visibility = v;
            allModelsChip.Visibility = v;
            // The Discipline assignee chip hides together with the model chips, as it too depends
            // on a loaded model.
            disciplineChip.Visibility = v;
        }
    }

    public InboxPresenter Presenter { get; private set; }

    /// <summary>The host's card list - exposed so the shell can link it to its follow-ups list.</summary>
    public AssistantChatView CardList => cardList;

    /// <summary>Wires a presenter in as the DataContext - the view binds nothing to properties of its own.</summary>
    public void Bind(InboxPresenter presenter)
    {
        // The old presenter is unhooked first, so a replaced presenter can no longer scroll this
        // list or rewrite the search box.
        if (Presenter != null)
        {
            Presenter.ListReplaced -= Presenter_ListReplaced;
            Presenter.Filter.PropertyChanged -= Filter_PropertyChanged;
        }

        Presenter = presenter;
        DataContext = presenter;
        cardList.DataContext = presenter;
        // Any half-typed name belongs to the old presenter's views, so the row is closed before
        // the new one is wired.
        HideViewName();

        if (presenter != null)
        {
            presenter.ListReplaced += Presenter_ListReplaced;
            presenter.Filter.PropertyChanged += Filter_PropertyChanged;
            // Seeded from the filter so the box matches a presenter that already carries a search;
            // null reads as empty.
            searchBox.Text = presenter.Filter.SearchText ?? string.Empty;
        }
    }

    /// <summary>
    /// Carries the host's selection into the repository call, for the selection filter.
    /// <para>The selection lives on the model, and the repository works below that layer - so the host
    /// pushes it through this call rather than the repository reaching up for it.</para>
    /// </summary>
    public void SetHostSelection(IReadOnlyCollection<ClashCardElementRef> selection)
        => Presenter?.SetHostSelection(selection);

    /// <summary>
    /// Applies the shell's theme to both regions. Needed separately from the host's own application:
    /// <see cref="CwThemeManager"/> walks only the window it is handed, and this control is one of the
    /// host's children rather than the window - so a theme change otherwise reaches it late and only
    /// when the user switches back to the workspace.
    /// </summary>
    public void ApplyTheme(CwTheme theme)
    {
        CwThemeManager.Apply(this, theme);
        CwThemeManager.Apply(cardList, theme);
    }

    // An ordering change is a new list - favouring the bottom of an old one is wrong
    private void Presenter_ListReplaced() => cardList.ScrollToTop();

    // The host's copy-back path sets SearchText programmatically - the text box follows, without feeding back.
    private void Filter_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Compact is handled before the search check, since it needs no presenter and must not
        // fall through to the search comparison.
        if (e.PropertyName == "Compact")
        {
            // The shape swap changes every row's height, so pin the card the user is looking at
            cardList.KeepCardInPlace();
            return;
        }

        if (e.PropertyName != "SearchText" || Presenter == null) return;
        var search = Presenter.Filter.SearchText ?? string.Empty;
        // Compared against the trimmed box text, so a trailing space the user typed does not count
        // as a change and overwrite their caret.
        if (!string.Equals(searchBox.Text?.Trim() ?? string.Empty, search, StringComparison.Ordinal))
            searchBox.Text = search;
    }

    // --- Saved views ---

    private void ApplyView_Click(object sender, RoutedEventArgs e)
    {
        var view = (sender as FrameworkElement)?.DataContext as SavedInboxView;
        // The popup is closed first because its IsOpen is bound two-way to the button's IsChecked.
        viewsButton.IsChecked = false;
        HideViewName();
        if (view != null)
            Run(() => Presenter?.ApplyViewAsync(view) ?? Task.CompletedTask);
    }

    private void SaveViewAs_Click(object sender, RoutedEventArgs e)
    {
        viewsButton.IsChecked = false;
        // Pre-filled for the common case - a tweak of an existing view, saved under a new name
        ShowViewName(renamingId: null, Presenter?.ActiveViewName);
    }

    private void RenameView_Click(object sender, RoutedEventArgs e)
    {
        var view = (sender as FrameworkElement)?.DataContext as SavedInboxView;
        viewsButton.IsChecked = false;
        if (view != null) ShowViewName(view.Id, view.Name);
    }

    private void DeleteView_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is SavedInboxView view)
            Run(() => Presenter?.DeleteViewAsync(view.Id) ?? Task.CompletedTask);
    }

    internal void ShowViewName(string renamingId, string name)
    {
        _renamingViewId = renamingId;
        viewNameBox.Text = name ?? string.Empty;
        viewNameRow.Visibility = Visibility.Visible;
        // Selecting all lets a pre-filled name be replaced by typing.
        viewNameBox.SelectAll();
        // Focused after layout, so the row is where the user was already looking
        Dispatcher.BeginInvoke(new Action(() => viewNameBox.Focus()),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void HideViewName()
    {
        _renamingViewId = null;
        viewNameRow.Visibility = Visibility.Collapsed;
        viewNameBox.Text = string.Empty;
    }

    private void ViewNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        viewNamePlaceholder.Visibility = string.IsNullOrEmpty(viewNameBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        saveViewNameButton.IsEnabled = !string.IsNullOrWhiteSpace(viewNameBox.Text);
    }

    private void ViewNameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) { CommitViewName(); e.Handled = true; }
        else if (e.Key == System.Windows.Input.Key.Escape) { HideViewName(); e.Handled = true; }
    }

    private void SaveViewName_Click(object sender, RoutedEventArgs e) => CommitViewName();

    private void CancelViewName_Click(object sender, RoutedEventArgs e) => HideViewName();

    /// <summary>
    /// async void is safe to call from the key and click handlers only because every failure is
    /// caught here.
    /// </summary>
    private async void CommitViewName()
    {
        // The presenter is captured once, so a Bind during the await still finishes the save
        // against the presenter that started it.
        var presenter = Presenter;
        var name = viewNameBox.Text;
        if (_savingViewName || presenter == null || string.IsNullOrWhiteSpace(name)) return;
        // Disabled while saving so Enter and the Save button cannot store the same view twice.
        _savingViewName = true;
        saveViewNameButton.IsEnabled = false;
        try
        {
            // A null id means a new view; otherwise the id set by the Rename click picks which
            // view is renamed.
            var view = _renamingViewId == null
                ? await presenter.SaveCurrentViewAsync(name)
                : await presenter.RenameViewAsync(_renamingViewId, name);
            // Without a stored view the row stays open so the user's text is not lost
            if (view != null) HideViewName();
        }
        catch (Exception ex)
        {
            // Leave the row open, so the name is not lost
            Logger.Warn(ex, "Saving an inbox view failed");
        }
        finally
        {
            _savingViewName = false;
            saveViewNameButton.IsEnabled = !string.IsNullOrWhiteSpace(viewNameBox.Text);
        }
    }

    // The choice between the discipline and everyone scopes is the view-isolation preference.
    private void PeopleScopeChip_Click(object sender, RoutedEventArgs e)
    {
        if (cardList.IsolationPreference is not { } preference) return;
        preference.HideOther = sender == disciplineChip;
        preference.Save();
    }

    private void ClearTags_Click(object sender, RoutedEventArgs e)
    {
        tagsChip.IsChecked = false;
        Run(() => Presenter?.ClearTagsAsync() ?? Task.CompletedTask);
    }

    // Enter/Escape commit and clear, and the term goes to the repository - every clash
    // reachable, not only the loaded page.
    private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) { CommitSearch(); e.Handled = true; }
        else if (e.Key == System.Windows.Input.Key.Escape) { searchBox.Text = string.Empty; CommitSearch(); e.Handled = true; }
    }

    // Empty clears immediately - a run of backspaces should not each hit the repository
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        searchPlaceholder.Visibility = string.IsNullOrEmpty(searchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Only when a search is active: clearing an already empty filter would reload the list for
        // nothing.
        if (string.IsNullOrWhiteSpace(searchBox.Text) && Presenter?.Filter.SearchText != null) CommitSearch();
    }

    private void CommitSearch()
    {
        // The raw text is passed; any trimming is left to the filter.
        if (Presenter != null) Presenter.Filter.SearchText = searchBox.Text;
    }

    private void SelectAllInFilter_Click(object sender, RoutedEventArgs e)
        => Run(() => Presenter?.SelectAllInFilterAsync() ?? Task.CompletedTask);

    private void Retry_Click(object sender, RoutedEventArgs e) => Run(() => Presenter?.RefreshAsync() ?? Task.CompletedTask);

    private void ReviewChanged_Click(object sender, RoutedEventArgs e) => Run(() => Presenter?.ReviewChangedAsync() ?? Task.CompletedTask);

    private void DismissSyncNotice_Click(object sender, RoutedEventArgs e) => Presenter?.DismissSyncNotice();

    private void LinkSource_Click(object sender, RoutedEventArgs e)
    {
        // The Tag carries the source id
        var sourceId = (sender as FrameworkElement)?.Tag as string;
        // A null source id, from a button with no string Tag, is still passed on to the presenter.
        Run(() => Presenter?.ClaimCurrentModelAsync(sourceId) ?? Task.CompletedTask);
    }

    // The ambiguous prompt's own chooser - the Choose button lives with the combo box, not on each row
    private void LinkChoice_Click(object sender, RoutedEventArgs e)
    {
        var sourceId = (linkChoiceBox.SelectedItem as ClashSetModelSource)?.SourceId;
        // Nothing chosen in the combo box means nothing to claim, so the click is ignored.
        if (string.IsNullOrWhiteSpace(sourceId)) return;
        Run(() => Presenter?.ClaimCurrentModelAsync(sourceId) ?? Task.CompletedTask);
    }

    /// <summary>
    /// The list item is passed in, so its spinner is reset in finally even when the refresh throws.
    /// </summary>
    private async void RunRefresh(ClashCardListItem list)
    {
        if (Presenter == null) return;
        // Refreshing is throttled, so the control shows the wait rather than leaving a dead click
        list.IsRefreshing = true;
        try { await Presenter.RefreshChangesAsync(); }
        catch (Exception ex) { Logger.Warn(ex, "Inbox refresh failed"); }
        finally { list.IsRefreshing = false; }
    }

    /// <summary>
    /// Every fire-and-forget action goes through here so a failed task is logged rather than lost
    /// on the UI thread.
    /// </summary>
    private static async void Run(System.Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { Logger.Warn(ex, "Inbox action failed"); }
    }
}
