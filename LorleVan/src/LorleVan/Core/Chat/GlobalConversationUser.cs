/*
 * Exposes the global sign-in state as an IConversationUser, subscribing to Global.PropertyChanged
 * only while SignInChanged has handlers and relaying only IsLoggedIn changes.
 */
using System;
using IxlaZo.Shared;

namespace LorleVan.Core.Chat
{
    /// <summary>
    /// Adapts the global Home-window sign-in state for LorleVan Chat.
    /// </summary>
    public sealed class GlobalConversationUser : IConversationUser
    {
        /// <inheritdoc />
        public bool IsLoggedIn => Global.IsLoggedIn;

        /// <inheritdoc />
        public string FullName => Global.UserFullName;

        /// <inheritdoc />
        public event EventHandler SignInChanged
        {
            add
            {
                // Hook Global only for the first subscriber, so an unobserved instance adds
                // nothing to Global's event.
                if (_signInChanged == null)
                {
                    Global.PropertyChanged += OnGlobalChanged;
                }

                _signInChanged += value;
            }

            remove
            {
                _signInChanged -= value;
                // Unhook once the last handler is gone, mirroring the add path.
                if (_signInChanged == null)
                {
                    Global.PropertyChanged -= OnGlobalChanged;
                }
            }
        }

        private EventHandler _signInChanged;

        private void OnGlobalChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other Global properties, FullName included, raise nothing here.
            if (e.PropertyName == nameof(Global.IsLoggedIn))
            {
                _signInChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
