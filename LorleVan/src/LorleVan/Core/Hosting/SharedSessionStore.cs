using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Text;
using System.Threading;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// The one sign-in for every LorleVan host on this machine, one file per user:
    /// %APPDATA%\IxlaZo\session.json.
    /// </summary>
    /// <remarks>
    /// Why it exists: the Home window, LorleVan Chat and (optionally) the Updater are
    /// separate processes, while each host otherwise kept its own token copies. A token
    /// refresh landed in one host's copy and the others went on replaying the stale token.
    ///
    /// Safety contract:
    ///   - JObject round-trip, never deserialised into typed settings classes, so keys this
    ///     host does not know about survive the writer's round-trip;
    ///   - one system-wide named mutex serialises read-modify-write across processes;
    ///   - the file is replaced atomically (File.Replace, with a Move for first create);
    ///   - reads take a share-permissive handle and never hold the mutex;
    ///   - a missing, empty, truncated or corrupt file reads as nothing.
    /// </remarks>
    public sealed class SharedSessionStore
    {
        public const string FileName = "session.json";

        /// <summary>
        /// Overrides <see cref="DefaultRoot"/> for this process and every child it starts
        /// (the companions are separate processes — they inherit it). Absent/empty ⇒
        /// %APPDATA%\IxlaZo.
        /// </summary>
        public const string RootOverrideVariable = "LORLEVAN_SESSION_DIR";

        /// <summary>
        /// The Local\ prefix scopes the mutex to the current session, which matches a per-user
        /// file.
        /// </summary>
        public const string DefaultMutexName = @"Local\IxlaZo.Session";
        private const int SchemaVersion = 1;
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// With the 25 ms × attempt backoff, the four waits total 25+50+75+100 = 250 ms before the
        /// fifth and last attempt throws.
        /// </summary>
        private const int ReplaceAttempts = 5;

        private readonly string _root;
        private readonly string _path;
        private readonly string _mutexName;

        /// <param name="rootDirectory">Folder holding session.json (must exist or be creatable).</param>
        /// <param name="mutexName">
        /// Named-mutex name. Injectable so tests can isolate a two-writer race; an empty name
        /// means <see cref="DefaultMutexName"/>.
        /// </param>
        public SharedSessionStore(string rootDirectory, string mutexName = DefaultMutexName)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
                throw new ArgumentException("A root directory is required.", nameof(rootDirectory));
            _root = rootDirectory;
            _path = Path.Combine(rootDirectory, FileName);
            // A blank mutex name falls back to the default, so callers cannot end up with an
            // unnamed, process-private mutex.
            _mutexName = string.IsNullOrWhiteSpace(mutexName) ? DefaultMutexName : mutexName;
        }

        /// <summary>
        /// %APPDATA%\IxlaZo, unless <see cref="RootOverrideVariable"/> is set, in which
        /// case its trimmed value wins.
        /// </summary>
        public static string DefaultRoot
        {
            get
            {
                var overridden = Environment.GetEnvironmentVariable(RootOverrideVariable);
                // Trimmed so stray whitespace in the variable does not become part of the folder
                // name.
                if (!string.IsNullOrWhiteSpace(overridden)) return overridden.Trim();
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "IxlaZo");
            }
        }

        /// <summary>The session file path.</summary>
        public string FilePath => _path;

        /// <summary>
        /// Reads one setting. A missing/empty/corrupt file, a missing environment branch or a
        /// null value all read as null.
        /// </summary>
        public string Read(string environment, string name)
        {
            var root = Load();
            var branch = root["environments"]?[environment] as JObject;
            var token = branch?[name];
            // An explicit JSON null reads as null; any other token type is converted to text by
            // the string cast.
            return token == null || token.Type == JTokenType.Null ? null : (string)token;
        }

        /// <summary>Writes one setting, preserving every other environment and unknown key.</summary>
        public void Write(string environment, string name, string value)
        {
            Update(root =>
            {
                var environments = root["environments"] as JObject;
                if (environments == null)
                {
                    environments = new JObject();
                    root["environments"] = environments;
                }
                var branch = environments[environment] as JObject;
                if (branch == null)
                {
                    branch = new JObject();
                    environments[environment] = branch;
                }
                // The rest of the file, including other environments and unknown keys, is kept
                // because the whole object is reloaded under the lock before this change.
                branch[name] = value;
            });
        }

        /// <summary>
        /// True once this user's sign-in has been moved into the shared store by some host on
        /// this machine. Recorded even when nothing was copied — "asked and found nothing" is
        /// an answer.
        /// </summary>
        public bool IsMigrated => Load()["migratedFromUserConfig"] is JObject;

        /// <summary>
        /// Copies whichever of <paramref name="names"/> this environment does not already hold
        /// from the caller's legacy settings, decides once, atomically.
        /// </summary>
        /// <remarks>
        /// Per-environment keys that already exist win, which keeps two hosts migrating at once
        /// from clobbering each other. Returns true only when this call did the migration.
        /// </remarks>
        public bool MigrateOnce(string environment, IEnumerable<string> names, Func<string, string> readLegacy)
        {
            if (names == null) throw new ArgumentNullException(nameof(names));
            if (readLegacy == null) throw new ArgumentNullException(nameof(readLegacy));

            var performed = false;
            Update(root =>
            {
                // Re-checked under the lock: another host may have migrated between IsMigrated and
                // taking the mutex.
                if (root["migratedFromUserConfig"] is JObject) return;

                var environments = root["environments"] as JObject;
                if (environments == null)
                {
                    environments = new JObject();
                    root["environments"] = environments;
                }
                var branch = environments[environment] as JObject;
                if (branch == null)
                {
                    branch = new JObject();
                    environments[environment] = branch;
                }

                var copied = new JArray();
                foreach (var name in names)
                {
                    // A key already present in the branch wins, even if empty, so a sibling's
                    // newer value is never overwritten by a legacy one.
                    if (branch[name] != null) continue;
                    string legacy;
                    try
                    {
                        legacy = readLegacy(name);
                    }
                    catch
                    {
                        legacy = null;
                    }
                    // Empty legacy values are skipped and left out of the copied list.
                    if (string.IsNullOrEmpty(legacy)) continue;
                    branch[name] = legacy;
                    copied.Add(name);
                }

                // The marker is written even when nothing was copied, so "asked and found nothing"
                // is never asked again by any host.
                root["migratedFromUserConfig"] = new JObject
                {
                    ["environment"] = environment,
                    ["utc"] = DateTime.UtcNow.ToString("o"),
                    ["copied"] = copied
                };
                performed = true;
            });
            return performed;
        }

        /// <summary>
        /// Reads the file into a JObject. Never returns null: a missing file, zero bytes,
        /// truncated JSON or one that parses to a non-object all read as empty — writes are
        /// atomic, so this only ever guards against stale partial content.
        /// </summary>
        private JObject Load()
        {
            try
            {
                // A missing file reads as a fresh root with schema and an empty environments
                // object.
                if (!File.Exists(_path))
                    return NewRoot();

                // A share-permissive handle, never the named mutex: a reader must never queue
                // behind a writer mid-Replace, and reads stay cheap.
                string text;
                using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    text = reader.ReadToEnd();

                // A zero-length or whitespace-only file reads as empty instead of failing to
                // parse.
                if (string.IsNullOrWhiteSpace(text))
                    return NewRoot();

                // JObject.Parse only: a typed Deserialize<T> would silently drop every key this
                // build does not know about the next time the writer rewrote the file.
                using (var jsonReader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    var parsed = JObject.Load(jsonReader);
                    while (jsonReader.Read())
                    {
                        if (jsonReader.TokenType != JsonToken.Comment)
                            throw new JsonReaderException("Additional text found after the session object.");
                    }
                    return parsed;
                }
            }
            catch (FileNotFoundException)
            {
                return NewRoot();
            }
            catch (DirectoryNotFoundException)
            {
                return NewRoot();
            }
            catch (JsonException)
            {
                return NewRoot();
            }
        }

        /// <summary>Reload-under-lock-modify-atomic-replace.</summary>
        private void Update(Action<JObject> mutate)
        {
            // The mutex is created per update and disposed afterwards; the name, not the instance,
            // is what other processes share.
            using (var mutex = new Mutex(false, _mutexName))
            {
                bool owned;
                try
                {
                    owned = mutex.WaitOne(LockTimeout);
                }
                catch (AbandonedMutexException)
                {
                    // A sibling host died mid-write. The next Replace is atomic, so the file
                    // is intact either way — take the lock and carry on.
                    owned = true;
                }
                // On timeout the update throws and the file is left untouched.
                if (!owned)
                    throw new IOException("Timed out waiting for the LorleVan session store lock.");
                try
                {
                    // The file is reloaded after the lock is taken so this change applies to the
                    // latest contents, not to a copy read earlier.
                    var root = Load();
                    mutate(root);
                    // The schema number is stamped on every write, so files written before it
                    // existed gain it.
                    root["schema"] = SchemaVersion;
                    var json = root.ToString(Formatting.Indented);
                    WriteAtomically(json);
                }
                finally
                {
                    // Released in finally so an exception in mutate or the write cannot leave
                    // siblings waiting for the lock timeout.
                    mutex.ReleaseMutex();
                }
            }
        }

        private void WriteAtomically(string json)
        {
            // Creates the folder on the first write, since Load treats a missing folder as an
            // empty store.
            Directory.CreateDirectory(_root);
            // The temp file sits in the same folder as the target so Replace and Move stay on one
            // volume; the GUID keeps concurrent temps apart.
            var temp = Path.Combine(_root, "session.json." + Guid.NewGuid().ToString("N") + ".tmp");
            // Written without a BOM; the reader's UTF-8 StreamReader accepts either form.
            File.WriteAllText(temp, json, new UTF8Encoding(false));
            try
            {
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        // File.Replace requires an existing destination, so the first write uses
                        // Move instead.
                        if (File.Exists(_path))
                            File.Replace(temp, _path, null);
                        else
                            File.Move(temp, _path);
                        return;
                    }
                    catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < ReplaceAttempts)
                    {
                        // A reader is briefly holding the destination; readers never take our
                        // lock, so this drains quickly. Back off a touch and retry.
                        Thread.Sleep(25 * attempt);
                    }
                }
            }
            finally
            {
                // On success temp has been replaced away; on failure don't leave it behind.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        private static JObject NewRoot()
            => new JObject { ["schema"] = SchemaVersion, ["environments"] = new JObject() };
    }
}
