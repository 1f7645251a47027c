/*
 * Tests for the settings dialog and the main menu. Each test opens a SelectorSettingsDialog on one
 * page, drives its private fields and methods through reflection, and checks what AppPrefs.Load
 * reads back or what the backend returns. The weather tests start a BackendServer on a free local
 * port and sign in through the static Supa before opening a window. Joy.Source,
 * Updater.BundledClimaDir, ReShadeFiles.OrDir and the signed-in session are static and shared, so
 * the class sits in the "Supa" xUnit collection and never runs in parallel with other classes in
 * it.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using SelectOR.Backend;

namespace SelectOR.Tests;

/// <summary>Stand-in for a joystick (what Joy.Source reads through WinMM/XInput on Windows): one
/// device with three levers whose positions the test sets.</summary>
sealed class FakeJoystick : Joy.ISource
{
    /// <summary>
    /// The only device Enumerate reports: three axes and four buttons, under the key that the
    /// binding test later expects to be saved.
    /// </summary>
    public readonly Joy.Device Dev = new Joy.Device { Key = "1234:5678", Name = "Palanca de prueba", Axes = 3, Buttons = 4 };
    /// <summary>
    /// Lever positions the tests write before calling Tick. Read copies all three of them.
    /// </summary>
    public readonly float[] Axes = { 0.5f, 0.5f, 0.5f };
    public List<Joy.Device> Enumerate() => new List<Joy.Device> { Dev };
    /// <summary>
    /// Ignores which device is asked for, clears the buttons and always reports a successful read.
    /// </summary>
    public bool Read(Joy.Device d, Joy.State s) { Array.Copy(Axes, s.Axes, 3); s.Buttons = 0; return true; }
}

[Collection("Supa")]   // Supa and Joy.Source are static
public sealed class SettingsTests
{
    /// <summary>
    /// Runs once, before the first test of the class. The Guid in "N" format gives each run its own
    /// folder name.
    /// </summary>
    static SettingsTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "selector-tests-" + Guid.NewGuid().ToString("N")));
        WindowsFormsSynchronizationContext.AutoInstall = false;   // no message loop here: awaits go on without one
    }

    /// <summary>
    /// Reaches private instance members, because the tests work with dialog fields and methods that
    /// are not public.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// GetField returns null for an unknown name, so a renamed field shows up here as a
    /// NullReferenceException.
    /// </summary>
    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
    /// <summary>
    /// GetMethod throws AmbiguousMatchException on overloaded names. Async methods return their
    /// Task as object, for the caller to cast and await.
    /// </summary>
    static object Call(object o, string name, params object[] a) => o.GetType().GetMethod(name, Any).Invoke(o, a);
    /// <summary>
    /// Depth-first walk of every descendant control, parents before their children, without the
    /// root itself.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    [Fact]
    public void ASettingOfEachPageIsSavedAndReadBack()
    {
        using var d = new SelectorSettingsDialog(new AppPrefs(), "general");
        // The +1 skips the combo's first item, so index k+1 selects I18n.Languages[k]. If "de"
        // were missing, FindIndex gives -1 and the index becomes 0.
        All(F<Panel>(d, "_pageGen")).OfType<ThemeCombo>().First().SelectedIndex = 1 + Array.FindIndex(I18n.Languages, l => l.Item1 == "de");
        F<ThemeCheck>(d, "_chkOn").Checked = true;
        F<ThemeCheck>(d, "_chkGfx").Checked = true;
        F<ThemeCheck>(d, "_chkClima").Checked = true;
        // Nothing is confirmed or closed first, so each change has to be saved as soon as it is
        // made.
        var back = AppPrefs.Load();
        Assert.Equal("de", back.UiLanguage);
        Assert.True(back.JoyEnabled && back.GfxEnabled && back.ClimaEnabled);
    }

    [Fact]
    public void LeverBoundThroughTheRowsReadsAsJoyValue()
    {
        // The finally block puts the previous source back, so later tests do not read this one.
        var joy = new FakeJoystick(); var old = Joy.Source; Joy.Source = joy;
        try
        {
            using var d = new SelectorSettingsDialog(new AppPrefs(), "mandos");
            d.AxesView.Click("TRAIN_BRAKE", 0);                 // «Asignar»: se espera una palanca
            // Y moves from 0.5 to 0.9 while the row waits. Tick is called directly, and the
            // binding should record axis index 1.
            joy.Axes[1] = 0.9f; Call(d, "Tick");                 // se mueve la Y
            var b = Assert.Single(AppPrefs.Load().JoyBindings);
            Assert.Equal(("TRAIN_BRAKE", "1234:5678", 1), (b.Action, b.Device, b.Index));
            d.AxesView.Click("TRAIN_BRAKE", 1);                 // «Invertir»
            joy.Axes[1] = 0.8f; Call(d, "Tick");
            // Rows are matched by the action name kept in Tag.
            var row = d.AxesView.Rows.First(r => (string)r.Tag == "TRAIN_BRAKE");
            Assert.True(row.Live);
            // d.Bindings[0] is the inverted binding made above. The row must show exactly what
            // Joy.Value gives for it at 0.8.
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
        // RoundButton is clicked by invoking the protected Control.OnClick, which raises its Click
        // event.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(btn, new object[] { EventArgs.Empty });
        var p = AppPrefs.Load(); var m = ReShadeFiles.Map("vivo");
        Assert.Equal("vivo", p.GfxPreset);
        // The first seven map entries are percentages, for example 50 becomes 0.5. Entry 7 becomes
        // the edge anti-aliasing flag by comparison with AaThreshold.
        Assert.Equal(m.Take(7).Select(v => v / 100.0), new[] { p.GfxSharpness, p.GfxVibrance, p.GfxSaturation, p.GfxContrast, p.GfxBrightness, p.GfxWarmth, p.GfxVignette });
        Assert.Equal(m[7] >= ReShadeFiles.AaThreshold, p.GfxEdgeAA);
        Assert.NotNull(d.PreviewAfter);
    }

    [Fact]
    public void FreshGraphicsSettingsAreThoseOfThePresetThePageLights()
    {
        var p = new AppPrefs();
        using var d = new SelectorSettingsDialog(p, "graficos");
        // The lit preset is the single button drawn in Theme.Accent, and Single fails if none or
        // several are lit. p is the instance passed in, not a reload, so opening the page writes
        // into it.
        var m = ReShadeFiles.Map((string)F<List<RoundButton>>(d, "_presetBtns").Single(b => b.BaseColor == Theme.Accent).Tag);
        Assert.Equal(m.Take(7).Select(v => v / 100.0), new[] { p.GfxSharpness, p.GfxVibrance, p.GfxSaturation, p.GfxContrast, p.GfxBrightness, p.GfxWarmth, p.GfxVignette });
        Assert.Equal(m[7] >= ReShadeFiles.AaThreshold, p.GfxEdgeAA);
    }

    [Fact]
    public void ATickedWeatherGroupIsDrawnAsSaved()
    {
        using var d = new SelectorSettingsDialog(new AppPrefs { ClimaEnabled = true }, "clima");
        var list = F<Control>(d, "_climaGroups");
        // Finds the row whose Id is "rain" in the list's private Rows and reads its On field.
        bool On() => F<bool>(F<IList>(list, "Rows").Cast<object>().Single(r => F<string>(r, "Id") == "rain"), "On");
        Call(list, "ClickBox", "rain");
        Assert.True(On() && AppPrefs.Load().ClimaGroups.Contains("rain"));
        Call(list, "ClickBox", "rain");
        Assert.False(On());
    }

    /// <summary>
    /// Starts a server with two accounts: a superadmin, "jefe", and an ordinary user. The out prefs
    /// point at that server. Each call gets its own store file.
    /// </summary>
    static BackendServer Backend(out AppPrefs jefe)
    {
        int port = TestData.FreePort();
        jefe = new AppPrefs { BackendUrl = $"http://127.0.0.1:{port}", User = "jefe", Password = "a" };
        File.Delete(Path.Combine(AppPrefs.Dir, "firma.key"));   // this machine has no signing key
        return new BackendServer(port, Path.Combine(Path.GetTempPath(), "clima-" + Guid.NewGuid().ToString("N") + ".json"), new List<Account>
            { new Account { id = "1", username = "jefe", password = "a", superadmin = true }, new Account { id = "2", username = "maquinista", password = "b" } }).Start();
    }

    [Fact]
    public void TheMainWindowOpensTheWeatherManagementForTheSuperadminOnly()
    {
        using var server = Backend(out var prefs);
        static RoundButton Entry(Form f) => All(f).OfType<RoundButton>().FirstOrDefault(b => b.Text == "Gestionar el clima");
        // SignInAsync yields null on success. The plain user signs in first, and a menu built then
        // must lack the entry.
        Assert.Null(Supa.SignInAsync(new AppPrefs { BackendUrl = prefs.BackendUrl, User = "maquinista", Password = "b" }).Result);
        using (var plain = new MainMenuForm(prefs)) Assert.Null(Entry(plain));
        Assert.Null(Supa.SignInAsync(prefs).Result);
        // Publishes a one-file manifest as the superadmin, so the management list has a row to
        // show.
        Assert.Null(Supa.RpcAsync("clima_manifest_publish", new { p_files = new[] { new { name = "Raindrop.png", sha = "ab", size = 3 } } }).Result.Error);
        using var main = new MainMenuForm(prefs);
        List<string> shown = null;
        using var t = new Timer { Interval = 100 };
        // Polls every 100 ms until the management window is open, records its row names and label
        // texts, then closes it.
        t.Tick += delegate
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Gestionar el clima") is not Form m) return;
            var rows = F<IList>(All(m).Single(c => c.GetType().Name == "ClimaAdminList"), "Rows").Cast<object>();
            shown = rows.Select(r => F<string>(r, "Name")).Concat(All(m).OfType<Label>().Select(l => l.Text)).ToList();
            m.Close();
        };
        t.Start();
        var (q, ctx) = (new BlockingCollection<Action>(), SynchronizationContext.Current);
        // Continuations posted to this context go into q. The loop below runs them on this thread
        // until shown is set or 20 seconds pass.
        SynchronizationContext.SetSynchronizationContext(new TimetableTests.Loop(q));   // the window's awaits come back to this thread
        try
        {
            Entry(main).PerformClick();
            for (var end = DateTime.UtcNow.AddSeconds(20); shown == null && DateTime.UtcNow < end;) if (q.TryTake(out var a, 20)) a();
        }
        finally { SynchronizationContext.SetSynchronizationContext(ctx); }
        Assert.Contains("Raindrop.png", shown);
        // Expected because Backend deleted firma.key.
        Assert.Contains("Este equipo no tiene la clave de firma: aquí no se puede publicar el clima.", shown);
    }

    [Fact]
    public void TheSuperadminsWeatherPageOpensTheWeatherManagement()
    {
        using var server = Backend(out var prefs);
        Assert.Null(Supa.SignInAsync(prefs).Result);
        using var d = new SelectorSettingsDialog(prefs, "clima");
        // A control reports Visible only while its form is shown, so the strip check needs the
        // dialog on screen.
        d.Show();
        var strip = F<Panel>(d, "_climaAdminStrip");
        Assert.True(strip.Visible);
        bool opened = false;
        using var t = new Timer { Interval = 100 };
        t.Tick += delegate { if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Gestionar el clima") is Form m) { opened = true; m.Close(); } };
        t.Start();
        strip.Controls.OfType<RoundButton>().Single().PerformClick();
        // Checked right after PerformClick returns, so the window must have opened and closed
        // during the click.
        Assert.True(opened);
    }

    [Fact]
    public async Task WithoutTheSigningKeyAnAddedImageIsNotPublishedAndCanBeReverted()
    {
        using var server = Backend(out var prefs);
        Assert.Null(await Supa.SignInAsync(prefs));
        string tmp = Path.Combine(Path.GetTempPath(), "clima-" + Guid.NewGuid().ToString("N"));
        // The assignment inside Combine also sets the static bundled folder.
        Directory.CreateDirectory(Updater.BundledClimaDir = Path.Combine(tmp, "clima"));
        File.WriteAllBytes(Path.Combine(Updater.BundledClimaDir, "Raindrop.png"), new byte[] { 1, 2, 3 });
        // The bundled file has 3 bytes and the added file 2, under the same name, so size 2 shows
        // which one the draft holds.
        File.WriteAllBytes(Path.Combine(tmp, "Raindrop.png"), new byte[] { 9, 8 });
        using var d = new SelectorSettingsDialog(prefs, "clima");
        // The published file list, or an empty list when nothing has been published.
        var pub = F<ClimaFiles.Manifest>(d, "_climaPub")?.files ?? new List<ClimaFiles.Item>();
        await d.ClimaAddPaths(new List<string> { Path.Combine(tmp, "Raindrop.png") });
        Assert.Contains(F<List<ClimaFiles.Item>>(d, "_climaDraft"), f => f.size == 2);
        await (Task)Call(d, "ClimaPublish");
        // Without the key, nothing reaches the server and the manifest stays JSON null.
        Assert.Equal("null", (await Supa.RpcAsync("clima_manifest_get", new { })).Json);
        All(F<Panel>(d, "_climaAdminBox")).OfType<RoundButton>().Single(b => b.Text == "Deshacer cambios").PerformClick();
        Assert.Equal(pub, F<List<ClimaFiles.Item>>(d, "_climaDraft"));
    }

    [Fact]
    public async Task PublishedWeatherComesBackThroughTheBackend()
    {
        int port = TestData.FreePort();
        string tmp = Path.Combine(Path.GetTempPath(), "clima-" + Guid.NewGuid().ToString("N")), bundled = Path.Combine(tmp, "clima");
        Directory.CreateDirectory(bundled);
        File.WriteAllBytes(Path.Combine(bundled, "Raindrop.png"), new byte[] { 1, 2, 3 });
        byte[] mine = { 9, 8, 7, 6 };
        // Written in lower case. notas.txt is never created, yet the draft must still hold one
        // item, named like the bundled file.
        File.WriteAllBytes(Path.Combine(tmp, "raindrop.png"), mine);
        Directory.CreateDirectory(AppPrefs.Dir);
        // Unlike in Backend, a key is present here, so the publish goes through.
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
        // Directory.Delete throws if the folder is missing, so the publish must have created the
        // cache.
        Directory.Delete(Path.Combine(AppPrefs.Dir, "clima"), true);   // otro equipo: nada en caché
        using (var user = new SelectorSettingsDialog(prefs, "clima"))
            await (Task)Call(user, "ClimaSync");
        // The first publish gives version 1. The cached copy holds the four custom bytes, not the
        // bundled ones.
        var m = ClimaFiles.LoadCached();
        Assert.Equal(1, m.ver);
        var it = Assert.Single(m.files);
        Assert.Equal("rain", ClimaFiles.GroupOf(it.name));
        Assert.Equal(mine, File.ReadAllBytes(ClimaFiles.CachedPath(it)));
        Assert.False(ClimaFiles.SameAsOriginal(it));
    }
}
