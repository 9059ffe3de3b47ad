using System;
using System.Windows;

namespace LorleVan.Shared.Localization
{
    /// <summary>
    /// Thin shared-UI manager over <see cref="LocalizationHelper"/>: forwards its culture
    /// changes to <see cref="CultureChanged"/> on the WPF dispatcher.
    /// </summary>
    public static class LocalizationManager
    {
        /// <summary>
        /// Subscribes once, on first use of this class; culture changes raised before that are not
        /// forwarded.
        /// </summary>
        static LocalizationManager()
        {
            // Forward culture changes into the shared-UI event.
            LocalizationHelper.CultureChanged += NotifyCultureChanged;
        }

        /// <summary>Fires after the current culture changes (UI thread).</summary>
        public static event EventHandler? CultureChanged;

        /// <summary>
        /// Raises <see cref="CultureChanged"/>, marshalled to the WPF dispatcher when there is one.
        /// </summary>
        public static void NotifyCultureChanged()
        {
            // With no application or dispatcher, for example in a non-WPF host, the event is
            // raised on the caller's thread.
            if (Application.Current?.Dispatcher is { } dispatcher)
            {
                // Raised at once on the UI thread; from any other thread it is queued without
                // waiting.
                if (dispatcher.CheckAccess())
                    CultureChanged?.Invoke(null, EventArgs.Empty);
                else
                    dispatcher.BeginInvoke(() => CultureChanged?.Invoke(null, EventArgs.Empty));
            }
            else
            {
                CultureChanged?.Invoke(null, EventArgs.Empty);
            }
        }
    }
}
