using System;
using System.Collections.Generic;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// Test double and headless fallback: reads and writes held in a dictionary.
    /// </summary>
    public sealed class InMemoryUserSettingsStore : IUserSettingsStore
    {
        /// <summary>
        /// Ordinal keys match the shared store's ordinal name set, so names differing only in case
        /// stay distinct.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

        public object Read(string name)
        {
            lock (_values)
            {
                return _values.TryGetValue(name, out var value) ? value : null;
            }
        }

        public void Write(string name, object value)
        {
            lock (_values)
            {
                _values[name] = value;
            }
        }

        public void Save()
        {
            // Nothing to flush — the dictionary IS the storage.
        }
    }
}
