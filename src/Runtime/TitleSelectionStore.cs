/*
 * Keeps each character's preferred title across sessions in a tab-separated file under the BepInEx
 * config folder. Identities are hashed before they are used as keys, and titles are Base64
 * encoded. The first line must match a fixed header, or the whole file is ignored. Initialize
 * loads the file, and SetPreferredTitle updates memory and flushes at once. Flush rewrites the
 * whole file through a temporary file and clears the dirty flag only on success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using ElveZa.Utils;

namespace ElveZa.Runtime
{
    internal static class TitleSelectionStore
    {
        private const string SelectionMagic = "BAR_TITLE_SELECTIONS_V1";

        /// <summary>
        /// Keys are HashIdentity output of 32 lowercase hex characters. Values are trimmed title
        /// IDs and are never empty.
        /// </summary>
        private static readonly Dictionary<string, string> SelectionByIdentityHash = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _selectionPath;
        private static bool _selectionDirty;
        private static bool _initialized;

        internal static void Initialize()
        {
            string directory = Path.Combine(Paths.ConfigPath, "ElveZa");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(directory);
            _selectionPath = Path.Combine(directory, "character_titles.v1.tsv");
            // Clearing before loading makes a repeated Initialize reload from disk instead of
            // merging with old entries.
            SelectionByIdentityHash.Clear();
            _selectionDirty = false;
            LoadSelections();
            _initialized = true;
        }

        internal static string GetPreferredTitle(string stableIdentity)
        {
            if (!_initialized || string.IsNullOrWhiteSpace(stableIdentity))
            {
                return string.Empty;
            }

            string value;
            // The raw identity is never used as a key; it is hashed the same way as on save.
            return SelectionByIdentityHash.TryGetValue(HashIdentity(stableIdentity), out value) ? value : string.Empty;
        }

        internal static void SetPreferredTitle(string stableIdentity, string titleId)
        {
            if (!_initialized || string.IsNullOrWhiteSpace(stableIdentity))
            {
                return;
            }

            string key = HashIdentity(stableIdentity);
            string value = titleId == null ? string.Empty : titleId.Trim();
            string existing;
            // A value that is unchanged, compared case-insensitively, returns early, so no disk
            // write happens.
            if (SelectionByIdentityHash.TryGetValue(key, out existing) && string.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.IsNullOrEmpty(value))
            {
                // An empty title removes the entry instead of storing an empty value.
                SelectionByIdentityHash.Remove(key);
            }
            else
            {
                SelectionByIdentityHash[key] = value;
            }

            _selectionDirty = true;
            // Each change is written right away. Later Flush calls at quit or shutdown write only
            // while the dirty flag is still set, for example after a failed write.
            Flush();
        }

        internal static void Flush()
        {
            if (!_initialized || !_selectionDirty || string.IsNullOrEmpty(_selectionPath))
            {
                return;
            }

            try
            {
                StringBuilder builder = new StringBuilder(2048);
                builder.AppendLine(SelectionMagic);
                // Example line: a 32-character hex key, a tab, then "Rm9v" for the title ID "Foo".
                foreach (KeyValuePair<string, string> item in SelectionByIdentityHash)
                {
                    builder.Append(item.Key).Append('\t').Append(ToBase64(item.Value ?? string.Empty)).AppendLine();
                }

                AtomicWrite(_selectionPath, builder.ToString());
                // Cleared only after a successful write, so a failed write is retried by the next
                // Flush.
                _selectionDirty = false;
            }
            catch (Exception ex)
            {
                ModLog.Warning("Could not persist selected title state: " + ex.Message);
            }
        }

        private static void LoadSelections()
        {
            if (string.IsNullOrEmpty(_selectionPath) || !File.Exists(_selectionPath))
            {
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(_selectionPath);
                // A missing or different header makes the whole file ignored, which leaves no
                // saved selections.
                if (lines.Length == 0 || !string.Equals(lines[0].Trim(), SelectionMagic, StringComparison.Ordinal))
                {
                    ModLog.Warning("Ignoring unknown title selection file format at " + _selectionPath);
                    return;
                }

                for (int i = 1; i < lines.Length; i++)
                {
                    string identity;
                    string payload;
                    if (!TrySplitLine(lines[i], out identity, out payload))
                    {
                        continue;
                    }

                    try
                    {
                        // A line with invalid Base64 is skipped on its own; the other lines still
                        // load.
                        string titleId = FromBase64(payload);
                        if (!string.IsNullOrWhiteSpace(identity) && !string.IsNullOrWhiteSpace(titleId))
                        {
                            // Later lines with the same key overwrite earlier ones.
                            SelectionByIdentityHash[identity] = titleId.Trim();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Warning("Could not load title selection state: " + ex.Message);
            }
        }

        private static bool TrySplitLine(string line, out string key, out string payload)
        {
            key = null;
            payload = null;
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            int tab = line.IndexOf('\t');
            // IndexOf gives -1 when there is no tab and 0 for a leading tab, and both are
            // rejected. A tab as the last character means an empty payload. Example: "ab\tQQ=="
            // gives key "ab" and payload "QQ==".
            if (tab <= 0 || tab >= line.Length - 1)
            {
                return false;
            }

            key = line.Substring(0, tab).Trim();
            payload = line.Substring(tab + 1).Trim();
            return key.Length > 0 && payload.Length > 0;
        }

        private static void AtomicWrite(string path, string content)
        {
            // The content goes to "<path>.tmp" first, is copied over the target with overwrite,
            // and then the temporary file is removed.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }

        private static string ToBase64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string FromBase64(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? string.Empty));
        }

        private static string HashIdentity(string stableIdentity)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(stableIdentity ?? string.Empty);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                StringBuilder builder = new StringBuilder(32);
                // Only the first 16 of the 32 SHA-256 bytes are kept, giving 32 hex characters per
                // key.
                for (int i = 0; i < 16; i++)
                {
                    builder.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }
    }
}
