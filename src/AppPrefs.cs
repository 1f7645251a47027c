using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelectOR
{
    /// <summary>The user's settings, saved as JSON beside the program's other data
    /// (%APPDATA%\Open Rails\SelectOR\prefs.json). Every change is followed by Save().</summary>
    public sealed class AppPrefs
    {
        public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Open Rails", "SelectOR");
        static string FilePath => Path.Combine(Dir, "prefs.json");
        static readonly JsonSerializerOptions _json = new JsonSerializerOptions { WriteIndented = true, IncludeFields = true };

        // where this machine keeps things
        public string ContentDir;         // simulator content folder (holds ROUTES and TRAINS)
        public string OrDir;              // simulator folder (its executable)
        public string RoomHost = "127.0.0.1";
        public int RoomPort = 30000;
        public string BackendUrl;         // backend base address; null = offline
        public string User, Password;     // backend account

        // language and HUD
        public string UiLanguage = "auto";
        public int HudScalePct = 100;

        // controllers and room radio
        public bool JoyEnabled;
        public List<JoyBinding> JoyBindings = new List<JoyBinding>();
        public string RadioKey, RadioMic, RadioOut;

        // graphics
        public bool GfxEnabled, GfxEdgeAA = true, GenteAndenes;   // defaults: the "selector" preset (ReShadeFiles.Map), which the page shows for none
        public string GfxPreset;
        public double GfxSharpness = .35, GfxVignette = .2, GfxVibrance = .15, GfxSaturation = .05, GfxContrast = .08, GfxBrightness, GfxWarmth = .05;

        // weather
        public bool ClimaEnabled;
        public HashSet<string> ClimaGroups = new HashSet<string>();
        public string ClimaClouds;

        // dispatch room
        public bool MineOnly, Fold;

        public static AppPrefs Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<AppPrefs>(File.ReadAllText(FilePath), _json) ?? new AppPrefs();
            }
            catch { }
            return new AppPrefs();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, _json));
            }
            catch { }
        }
    }
}
