namespace MyMailFinder
{
    /// <summary>
    /// Paths and settings of the program. The data folder lies under the user's local application
    /// data, where GoogleCalendarService also keeps its token; it is created on first use.
    /// </summary>
    public static class AppConfig
    {
        public static string AppDataPath { get; } = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyMailFinder")).FullName;

        public static string DatabasePath => Path.Combine(AppDataPath, "mymailfinder.db");
        public static string EmlStoragePath => Path.Combine(AppDataPath, "EML");

        /// <summary>
        /// Address of the licence server; MYMAILFINDER_API_URL points it elsewhere.
        /// </summary>
        public static string ApiBaseUrl =>
            Environment.GetEnvironmentVariable("MYMAILFINDER_API_URL") ?? "https://shop.example";

        // OAuth-Client für Google Calendar, aus der Umgebung; leer, wenn nicht gesetzt.
        public static string GoogleClientId =>
            Environment.GetEnvironmentVariable("MYMAILFINDER_GOOGLE_CLIENT_ID") ?? string.Empty;
        public static string GoogleClientSecret =>
            Environment.GetEnvironmentVariable("MYMAILFINDER_GOOGLE_CLIENT_SECRET") ?? string.Empty;
    }
}
