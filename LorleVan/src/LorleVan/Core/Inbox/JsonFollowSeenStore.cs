/*
 * Stores one DateTimeOffset per key in a single JSON dictionary file. Load reads the whole file on
 * every call. Save reads the file, replaces one entry and rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace LorleVan.Core.Inbox
{
    /// <summary>
    /// Last-seen time per session, on disk: "seen" survives restarting the application --
    /// without it every launch would start the catch-up count from zero.
    /// </summary>
    public sealed class JsonFollowSeenStore : IFollowSeenStore
    {
        private readonly string _path;

        public JsonFollowSeenStore(string? path = null)
        {
            _path = path ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxlaZo",
                "followed-clashes-seen.json");
        }

        /// <summary>
        /// A null key is stored and looked up as the empty string, in both Load and Save.
        /// </summary>
        public DateTimeOffset? Load(string key)
            => Read().TryGetValue(key ?? string.Empty, out var seenAt) ? seenAt : null;

        public void Save(string key, DateTimeOffset seenAt)
        {
            var all = Read();
            all[key ?? string.Empty] = seenAt;
            // Creates the folder before the first write. Write errors are not caught here and
            // reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonConvert.SerializeObject(all, Formatting.Indented));
        }

        private Dictionary<string, DateTimeOffset> Read()
        {
            try
            {
                if (!File.Exists(_path)) return new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
                // A missing, unreadable or malformed file reads as an empty dictionary, so nothing
                // counts as seen, and the next Save replaces the file.
                return JsonConvert.DeserializeObject<Dictionary<string, DateTimeOffset>>(File.ReadAllText(_path))
                       ?? new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            }
            catch (Exception)
            {
                return new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            }
        }
    }
}
