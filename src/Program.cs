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
            if (!string.IsNullOrEmpty(prefs.BackendUrl) && !string.IsNullOrEmpty(prefs.User))
                Task.Run(() => Supa.SignInAsync(prefs)).GetAwaiter().GetResult();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ApplicationExit += (s, e) => Drive.Cleanup();
            Application.Run(new MainMenuForm(prefs));
        }
    }
}
