using System;
using System.IO;

namespace PririRo
{
    /// <summary>
    /// Appends client errors to a daily file beside the local Plugins folder.
    /// </summary>
    public static class ClientLog
    {
        public static string LogDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PririRo", "Logs");

        /// <summary>
        /// Logging must never break the caller, so every failure here is swallowed.
        /// </summary>
        public static void Write(Exception ex, string context)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                var file = Path.Combine(LogDirectory, $"client-{DateTime.UtcNow:yyyyMMdd}.log");
                File.AppendAllText(file, $"{DateTime.UtcNow:O} {context}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
