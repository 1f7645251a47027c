/*
 * Loads the saved preferences and applies their language and HUD scale. When both a backend URL
 * and a user are set, it signs in before any window opens, shows any error as a warning, then runs
 * the main menu with Drive.Cleanup hooked to application exit.
 */
namespace SelectOR
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var prefs = AppPrefs.Load();
            I18n.Lang = I18n.Resolve(prefs.UiLanguage);
            HudScale.Set(prefs.HudScalePct);
            string err = null;
            if (!string.IsNullOrEmpty(prefs.BackendUrl) && !string.IsNullOrEmpty(prefs.User))
                err = Task.Run(() => Supa.SignInAsync(prefs)).GetAwaiter().GetResult();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (err != null) ThemedBox.Show(null, I18n.T("No se ha podido entrar con la cuenta de los ajustes:") + "\n" + err, "SelectOR", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Application.ApplicationExit += (s, e) => Drive.Cleanup();
            Application.Run(new MainMenuForm(prefs));
        }
    }
}
