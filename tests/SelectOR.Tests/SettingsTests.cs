using System.Reflection;
using SelectOR.Backend;

namespace SelectOR.Tests;

/// <summary>Stand-in for a joystick (what Joy.Source reads through WinMM/XInput on Windows): one
/// device with three levers whose positions the test sets.</summary>
sealed class FakeJoystick : Joy.ISource
{
    public readonly Joy.Device Dev = new Joy.Device { Key = "1234:5678", Name = "Palanca de prueba", Axes = 3, Buttons = 4 };
    public readonly float[] Axes = { 0.5f, 0.5f, 0.5f };
    public List<Joy.Device> Enumerate() => new List<Joy.Device> { Dev };
    public bool Read(Joy.Device d, Joy.State s) { Array.Copy(Axes, s.Axes, 3); s.Buttons = 0; return true; }
}

[Collection("Supa")]   // Supa and Joy.Source are static
public sealed class SettingsTests
{
    static SettingsTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "selector-tests-" + Guid.NewGuid().ToString("N")));
        WindowsFormsSynchronizationContext.AutoInstall = false;   // no message loop here: awaits go on without one
    }

    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    static object Call(object o, string name) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, null);
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    [Fact]
    public void ASettingOfEachPageIsSavedAndReadBack()
    {
        using var d = new SelectorSettingsDialog(new AppPrefs(), "general");
        All(F<Panel>(d, "_pageGen")).OfType<ThemeCombo>().First().SelectedIndex = 1 + Array.FindIndex(I18n.Languages, l => l.Item1 == "de");
        F<ThemeCheck>(d, "_chkOn").Checked = true;
        F<ThemeCheck>(d, "_chkGfx").Checked = true;
        F<ThemeCheck>(d, "_chkClima").Checked = true;
        var back = AppPrefs.Load();
        Assert.Equal("de", back.UiLanguage);
        Assert.True(back.JoyEnabled && back.GfxEnabled && back.ClimaEnabled);
    }

    [Fact]
    public void LeverBoundThroughTheRowsReadsAsJoyValue()
    {
        var joy = new FakeJoystick(); var old = Joy.Source; Joy.Source = joy;
        try
        {
            using var d = new SelectorSettingsDialog(new AppPrefs(), "mandos");
            d.AxesView.Click("TRAIN_BRAKE", 0);                 // «Asignar»: se espera una palanca
            joy.Axes[1] = 0.9f; Call(d, "Tick");                 // se mueve la Y
            var b = Assert.Single(AppPrefs.Load().JoyBindings);
            Assert.Equal(("TRAIN_BRAKE", "1234:5678", 1), (b.Action, b.Device, b.Index));
            d.AxesView.Click("TRAIN_BRAKE", 1);                 // «Invertir»
            joy.Axes[1] = 0.8f; Call(d, "Tick");
            var row = d.AxesView.Rows.First(r => (string)r.Tag == "TRAIN_BRAKE");
            Assert.True(row.Live);
            Assert.Equal(Joy.Value(d.Bindings[0], 0.8f), row.Value);
            Assert.True(row.Value < 0.3f);
        }
        finally { Joy.Source = old; }
    }

    [Fact]
    public void PresetSetsTheSlidersFromReShadeMap()
    {
        using var d = new SelectorSettingsDialog(new AppPrefs { GfxEnabled = true }, "graficos");
        var btn = F<List<RoundButton>>(d, "_presetBtns").First(b => (string)b.Tag == "vivo");
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(btn, new object[] { EventArgs.Empty });
        var p = AppPrefs.Load(); var m = ReShadeFiles.Map("vivo");
        Assert.Equal("vivo", p.GfxPreset);
        Assert.Equal(m.Take(7).Select(v => v / 100.0), new[] { p.GfxSharpness, p.GfxVibrance, p.GfxSaturation, p.GfxContrast, p.GfxBrightness, p.GfxWarmth, p.GfxVignette });
        Assert.Equal(m[7] >= ReShadeFiles.AaThreshold, p.GfxEdgeAA);
        Assert.NotNull(d.PreviewAfter);
    }

    [Fact]
    public async Task PublishedWeatherComesBackThroughTheBackend()
    {
        int port = TestData.FreePort();
        string tmp = Path.Combine(Path.GetTempPath(), "clima-" + Guid.NewGuid().ToString("N")), bundled = Path.Combine(tmp, "clima");
        Directory.CreateDirectory(bundled);
        File.WriteAllBytes(Path.Combine(bundled, "Raindrop.png"), new byte[] { 1, 2, 3 });
        byte[] mine = { 9, 8, 7, 6 };
        File.WriteAllBytes(Path.Combine(tmp, "raindrop.png"), mine);
        Directory.CreateDirectory(AppPrefs.Dir);
        File.WriteAllText(Path.Combine(AppPrefs.Dir, "firma.key"), "k");
        Updater.BundledClimaDir = bundled; ReShadeFiles.OrDir = tmp;
        using var server = new BackendServer(port, Path.Combine(tmp, "store.json"), new List<Account> { new Account { id = "1", username = "jefe", password = "a", superadmin = true } }).Start();
        var prefs = new AppPrefs { BackendUrl = $"http://127.0.0.1:{port}", User = "jefe", Password = "a", ClimaEnabled = true };
        Assert.Null(await Supa.SignInAsync(prefs));

        using (var admin = new SelectorSettingsDialog(prefs, "clima"))
        {
            await admin.ClimaAddPaths(new List<string> { Path.Combine(tmp, "raindrop.png"), Path.Combine(tmp, "notas.txt") });
            Assert.Equal("Raindrop.png", Assert.Single(F<List<ClimaFiles.Item>>(admin, "_climaDraft")).name);
            await (Task)Call(admin, "ClimaPublish");
        }
        Directory.Delete(Path.Combine(AppPrefs.Dir, "clima"), true);   // otro equipo: nada en caché
        using (var user = new SelectorSettingsDialog(prefs, "clima"))
            await (Task)Call(user, "ClimaSync");
        var m = ClimaFiles.LoadCached();
        Assert.Equal(1, m.ver);
        var it = Assert.Single(m.files);
        Assert.Equal("rain", ClimaFiles.GroupOf(it.name));
        Assert.Equal(mine, File.ReadAllBytes(ClimaFiles.CachedPath(it)));
        Assert.False(ClimaFiles.SameAsOriginal(it));
    }
}
