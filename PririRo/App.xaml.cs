using System;
using System.IO;
using System.Windows;

namespace PririRo
{
    public partial class App : Application
    {
        /// <summary>
        /// Loads the settings, then opens the sign-in window; it opens the main window after
        /// sign-in, and logout opens it again.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppConfig.Load(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            new LoginWindow().Show();
        }
    }
}
