/*
 * Keeps the app settings as one AppSettings object in memory, loaded at construction from a JSON
 * file in the user's local application data folder and written back by Save. One lock serializes
 * Load, Save and the history methods. The history methods call Save while already holding that
 * lock, which works because a C# lock can be re-entered by the same thread. Read and write errors
 * are swallowed, so callers always get some settings object.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ITMultiTool.Models;

namespace ITMultiTool.Services
{
    public class SettingsService : ISettingsService
    {
        private static readonly string SettingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IT Multi-Tool");

        private static readonly string SettingsFilePath = Path.Combine(SettingsFolder, "settings.json");

        private readonly object _lock = new();

        private AppSettings _current = new();
        /// <summary>
        /// Read without the lock; Load swaps in a new object, so callers still holding the old one
        /// won't see reloaded values.
        /// </summary>
        public AppSettings Current => _current;

        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public SettingsService()
        {
            Load();
        }

        public void Load()
        {
            lock (_lock)
            {
                try
                {
                    // A missing file, a document that deserializes to null, or any exception all
                    // end with fresh defaults.
                    if (File.Exists(SettingsFilePath))
                    {
                        string json = File.ReadAllText(SettingsFilePath);
                        var parsed = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
                        if (parsed != null)
                        {
                            _current = parsed;
                            return;
                        }
                    }
                }
                catch
                {
                    // Corrupt JSON — fall through to defaults
                }

                _current = new AppSettings();
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(SettingsFolder);
                    string json = JsonSerializer.Serialize(_current, JsonOptions);

                    // Atomic write: write to .tmp then move over the real file
                    string tmpPath = SettingsFilePath + ".tmp";
                    File.WriteAllText(tmpPath, json);
                    File.Move(tmpPath, SettingsFilePath, overwrite: true);
                }
                catch
                {
                    // Silent failure
                }
            }
        }

        public void AppendSpeedtestRecord(SpeedtestRecord record)
        {
            lock (_lock)
            {
                // Newest records go first, and only the ten newest are kept, so an 11th insert
                // drops the oldest.
                _current.SpeedtestHistory.Insert(0, record);
                if (_current.SpeedtestHistory.Count > 10)
                {
                    _current.SpeedtestHistory = _current.SpeedtestHistory.Take(10).ToList();
                }
                Save();
            }
        }

        public void ClearSpeedtestHistory()
        {
            lock (_lock)
            {
                _current.SpeedtestHistory.Clear();
                Save();
            }
        }
    }
}
