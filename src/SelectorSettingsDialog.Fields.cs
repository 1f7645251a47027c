using System.Text.Json;

namespace SelectOR;

// Campos que comparten las páginas del diálogo de ajustes y el clima del servidor (sincronizar, publicar).
public sealed partial class SelectorSettingsDialog : Form
{
    AppPrefs _prefs;
    RoundButton _tabGen, _tabJoy, _tabGfx, _tabClima, _btnQuick, _btnAddButton, _reset;
    ThemeCheck _chkOn, _chkGfx, _chkAA;
    DevicesView _devView;
    RowsView _axes, _buttons;
    Label _lblStatus, _lblGfxWarn, _lblCyzy;
    Panel _pageGen, _pageJoy, _pageGfx, _pageClima;
    Timer _tick;
    // captura en curso: acción del eje que se espera, o un botón, hasta cuándo
    string _capAxis;
    bool _capButton;
    DateTime _capUntil;
    PreviewBox _preview;
    bool _gfxLoading;
    ClimaCloudPicker _climaClouds;

    /// <summary>La locomotora del tren elegido en la ventana principal (su manipulador combinado), o null.</summary>
    public static Func<JoyCab> CabNow;

    /// <summary>Trae el clima publicado y descarga a la caché las imágenes que aún no están.</summary>
    async Task ClimaSync()
    {
        var (json, rawType, _, err) = await ClimaFiles.FetchAsync();
        if (IsDisposed) return;
        if (err == null && json != null && ClimaFiles.Parse(json, rawType) is { } m)
        {
            bool dirty = ClimaDirty();
            _climaPub = m;
            if (!dirty) { _climaDraft = m.files.ToList(); _climaDraftClouds = m.clouds?.ToList() ?? new List<ClimaFiles.Cloud>(); }
        }
        var need = (_climaPub?.files ?? new List<ClimaFiles.Item>()).Where(f => !ClimaFiles.IsCached(f)).ToList();
        var mine = _climaPub?.clouds?.FirstOrDefault(c => c.sha == _prefs.ClimaClouds);
        if (mine != null && !ClimaFiles.IsCached(ClimaFiles.AsItem(mine))) need.Add(ClimaFiles.AsItem(mine));
        string fail = null;
        for (int i = 0; i < need.Count; i++)
        {
            ClimaDownloadProgress(i, need.Count);
            fail = await ClimaFiles.DownloadAsync(need[i]) ?? fail;
            if (IsDisposed) return;
        }
        _lblClimaStatus.Text = err != null && err.IndexOf("PGRST202", StringComparison.OrdinalIgnoreCase) >= 0
            ? I18n.T("El servidor aún no tiene el clima.") : err ?? fail ?? "";
        ClimaRefresh();
    }

    /// <summary>Publica el borrador (imágenes y nubes a elegir) como el clima siguiente. Solo con la clave de firma.</summary>
    async Task ClimaPublish()
    {
        if (!Supa.IsSuperadmin || !Updater.HasSigningKey) return;
        var (m, err) = await ClimaFiles.PublishAsync(_climaDraft.ToList(), _climaDraftClouds.ToList());
        if (err != null) { ThemedBox.Show(ClimaOwner, err, "SelectOR", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        _climaPub = m;
    }

    /// <summary>¿Trae este Open Rails otras imágenes de clima que las originales incluidas en SelectOR?</summary>
    void ClimaCheckUpdates()
    {
        var content = ClimaFiles.ContentDir;
        var diff = ClimaFiles.Defaults.Where(f => File.Exists(Path.Combine(content, f.name)) && ClimaFiles.Sha(Path.Combine(content, f.name)) != f.sha)
            .Select(f => f.name).ToList();
        ThemedBox.Show(ClimaOwner, ClimaFiles.Defaults.Count == 0 ? I18n.T("Esta copia de SelectOR no trae las imágenes originales del clima.")
            : diff.Count == 0 ? I18n.T("Las imágenes de clima de este Open Rails son las mismas que las originales de SelectOR.")
            : I18n.T("Este Open Rails trae otras imágenes de clima:") + " " + string.Join(", ", diff), "SelectOR");
    }
}
