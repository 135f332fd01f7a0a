using System.Text.Json;

namespace MyMailFinder.Models
{
    /// <summary>
    /// User settings, kept as JSON in the program's data folder.
    /// </summary>
    public class AppSettings
    {
        private static string FilePath => Path.Combine(AppConfig.AppDataPath, "settings.json");

        public bool AutoSyncEnabled { get; set; }
        public int AutoSyncIntervalMinutes { get; set; } = 15;

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
            catch { }
            return new AppSettings();
        }

        public void Save()
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
