using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace LorleVan.UI.Wpf.Controls
{
    /// <summary>
    /// Attached property that filters a ComboBox dropdown as the user types
    /// Set to xaml:
    /// xmlns:ctrl="clr-namespace:LorleVan.UI.Wpf.Controls"
    /// ctrl:ComboBoxFilter.Contains="True"
    /// Requires `IsEditable="True"` set so the search text is displayed within the combobox
    /// </summary>
    public static class ComboBoxFilter
    {
        public static readonly DependencyProperty ContainsProperty =
            DependencyProperty.RegisterAttached(
                "Contains",
                typeof(bool),
                typeof(ComboBoxFilter),
                new PropertyMetadata(false, OnContainsChanged));

        // Guards typing edits against our own UI updates
        private static readonly DependencyProperty ApplyingProperty =
            DependencyProperty.RegisterAttached(
                "Applying",
                typeof(bool),
                typeof(ComboBoxFilter),
                new PropertyMetadata(false));

        // View we filter on.  When ItemsSource is a plain collection (not a collection view)
        // each binding creates its own CollectionView, that seems to break our type-to-select 
        // so we swap it out with our own.
        private static readonly DependencyProperty OwnViewProperty =
            DependencyProperty.RegisterAttached(
                "OwnView",
                typeof(ICollectionView),
                typeof(ComboBoxFilter));

        private static readonly DependencyPropertyDescriptor ItemsSourceDescriptor =
            DependencyPropertyDescriptor.FromProperty(
                ItemsControl.ItemsSourceProperty,
                typeof(ComboBox));

        public static bool GetContains(DependencyObject element) =>
            (bool)element.GetValue(ContainsProperty);

        public static void SetContains(DependencyObject element, bool value) =>
            element.SetValue(ContainsProperty, value);

        /// <summary>
        /// Case-insensitive subsring match, an empty filter matches all.
        /// Exposed so is testable without a combo box.
        /// </summary>
        public static bool Matches(object item, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            // A null item is matched as an empty string, so it appears only when the filter is
            // empty.
            return (item?.ToString() ?? string.Empty)
                .IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void OnContainsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComboBox combo)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                // Filtering needs an editable text box, and built-in text search would fight the
                // substring filter by jumping selection.
                combo.IsEditable = true;
                combo.IsTextSearchEnabled = false; // we use our own filter instead
                // Keeps selection from following the view's current item while the filter changes
                // it.
                combo.IsSynchronizedWithCurrentItem = false;

                combo.AddHandler(TextBoxBase.TextChangedEvent, (TextChangedEventHandler)OnTextChanged);
                combo.DropDownClosed += OnDropDownClosed;
                combo.Loaded += OnComboLoaded;
                combo.Unloaded += OnComboUnloaded;
                ItemsSourceDescriptor.AddValueChanged(combo, OnItemsSourceChanged);
                UseOwnView(combo);
            }
            else
            {
                // Unhooks everything hooked above and drops any active filter; the own view stays
                // as ItemsSource.
                ItemsSourceDescriptor.RemoveValueChanged(combo, OnItemsSourceChanged);
                combo.RemoveHandler(TextBoxBase.TextChangedEvent, (TextChangedEventHandler)OnTextChanged);
                combo.DropDownClosed -= OnDropDownClosed;
                combo.Loaded -= OnComboLoaded;
                combo.Unloaded -= OnComboUnloaded;
                ClearFilter(combo);
            }
        }

        private static void OnItemsSourceChanged(object? sender, EventArgs e)
        {
            UseOwnView((ComboBox)sender!);
        }

        private static void OnComboLoaded(object sender, RoutedEventArgs e)
        {
            var combo = (ComboBox)sender;
            ItemsSourceDescriptor.RemoveValueChanged(combo, OnItemsSourceChanged);
            ItemsSourceDescriptor.AddValueChanged(combo, OnItemsSourceChanged);
            UseOwnView(combo);
        }

        private static void OnComboUnloaded(object sender, RoutedEventArgs e)
        {
            ItemsSourceDescriptor.RemoveValueChanged((ComboBox)sender, OnItemsSourceChanged);
        }

        private static void UseOwnView(ComboBox combo)
        {
            // Returns when there is no source, and when the source is already our own view, since
            // assigning that view as ItemsSource triggers this again.
            if (combo.ItemsSource is not { } source || ReferenceEquals(source, combo.GetValue(OwnViewProperty)))
            {
                return;
            }

            // An IList gets a ListCollectionView; other enumerables get a plain CollectionView.
            ICollectionView view = source is System.Collections.IList list
                ? new System.Windows.Data.ListCollectionView(list)
                : new CollectionView(source);
            combo.SetValue(OwnViewProperty, view);
            combo.SetCurrentValue(ItemsControl.ItemsSourceProperty, view);
        }

        /// <summary>
        /// Falls back to the default view when this combo has no own view, e.g. a source was set as
        /// a collection view before or none was set.
        /// </summary>
        private static ICollectionView? ViewOf(ComboBox combo) =>
            (combo.GetValue(OwnViewProperty) as ICollectionView)
            ?? CollectionViewSource.GetDefaultView(combo.ItemsSource);

        private static void OnDropDownClosed(object? sender, EventArgs e)
        {
            var combo = (ComboBox)sender!;

            // If an item was chosen, restore the full list, leave search text as-is
            if (combo.SelectedItem is not null)
            {
                ClearFilter(combo);
            }
        }

        private static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var combo = (ComboBox)sender;

            // The Applying flag drops TextChanged events raised by our own filter and text writes,
            // which would otherwise re-enter this handler and refilter on text we set ourselves.
            if ((bool)combo.GetValue(ApplyingProperty) || combo.ItemsSource is null)
            {
                return;
            }

            // The text box's own value, WPF also refreses combo.Text, listen to events here and use actual editor value
            var editor = (combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox);
            // Falls back to combo.Text when the template has no editable text box yet, e.g. before
            // the template is applied.
            string typed = editor?.Text ?? combo.Text ?? string.Empty;

            // Taken before the filter changes, since refreshing the view can reset the editor and
            // lose the caret.
            int caret = editor?.CaretIndex ?? typed.Length;
            string? selected = combo.SelectedItem?.ToString();

            ICollectionView? view = ViewOf(combo);
            if (view is null)
            {
                return;
            }

            combo.SetValue(ApplyingProperty, true);
            try
            {
                // Cleared text or the committed selected value - no filter
                if (string.IsNullOrEmpty(typed) || string.Equals(typed, selected, StringComparison.Ordinal))
                {
                    if (view.Filter is not null)
                    {
                        view.Filter = null;
                    }

                    return;
                }

                // Copied to a local so the filter lambda keeps this exact text, not a later value.
                string query = typed;
                view.Filter = item => Matches(item, query);

                // Open the list while the user is typing, but never on the initial control load
                if (combo.IsKeyboardFocusWithin && !combo.IsDropDownOpen)
                {
                    combo.IsDropDownOpen = true;
                }

                // Refreshing the view / re-opening the popup can reset the edit text box, so we restore
                // it and put the caret back where the user left it.
                if (editor is not null)
                {
                    if (!string.Equals(editor.Text, query, StringComparison.Ordinal))
                    {
                        editor.Text = query;
                    }

                    // Math.Min keeps the caret in range if the text is now shorter, e.g. caret 5
                    // with query "ab" gives 2.
                    editor.Select(Math.Min(caret, query.Length), 0);

                    // The popup may settle after this, so check again once layout is done.
                    combo.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    {
                        if (string.Equals(editor.Text, query, StringComparison.Ordinal))
                        {
                            editor.Select(Math.Min(caret, query.Length), 0);
                        }
                    }));
                }
            }
            finally
            {
                combo.SetValue(ApplyingProperty, false);
            }
        }

        /// <summary>
        /// Writes are wrapped in the Applying flag so clearing the filter does not trigger the text
        /// handler.
        /// </summary>
        private static void ClearFilter(ComboBox combo)
        {
            if (combo.ItemsSource is null)
            {
                return;
            }

            var view = ViewOf(combo);
            if (view?.Filter is null)
            {
                return;
            }

            combo.SetValue(ApplyingProperty, true);
            try
            {
                view.Filter = null;
            }
            finally
            {
                combo.SetValue(ApplyingProperty, false);
            }
        }
    }
}
