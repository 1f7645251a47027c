using System.Diagnostics;
using System.Text;

namespace SelectOR
{
    /// <summary>
    /// Conducir: lanza Open Rails (su RunActivity.exe) explorando la ruta elegida y espera a que se
    /// cierre sin parar la ventana. Mientras conduce: el enlace con el mapa (LocalMapLink; el
    /// puerto y la clave le llegan en las variables SELECTOR_MAP_PORT y SELECTOR_MAP_TOKEN), las
    /// farolas de CYZYRails, y el ReShade y el clima de los ajustes. Al volver se quita todo y se
    /// devuelve lo que había (Cleanup; llamarlo también al salir del programa). Si los ajustes nombran
    /// un servidor de sala, conduce en la sala: el simulador entra en ella con el usuario de los ajustes
    /// (SELECTOR_ROOM_HOST, SELECTOR_ROOM_PORT, SELECTOR_ROOM_USER).
    /// </summary>
    public static class Drive
    {
        /// <summary>Textos de estado para enseñar (en el hilo de quien llamó a RunAsync).</summary>
        public static event Action<string> Status;
        /// <summary>El enlace con el simulador mientras conduce; null si no.</summary>
        public static LocalMapLink Link { get; private set; }
        public static bool Running { get; private set; }

        static string StateFile => Path.Combine(AppPrefs.Dir, "conduciendo.txt");
        static string Backups => Path.Combine(AppPrefs.Dir, "conduciendo");
        /// <summary>El ReShade que trae SelectOR (dxgi.dll y sus shaders), junto al programa.</summary>
        static string ReShadeDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reshade");

        /// <summary>Conducir es en la sala cuando los ajustes nombran un servidor de sala.</summary>
        public static bool InRoom(AppPrefs p) => !string.IsNullOrEmpty(p.RoomHost) && p.RoomPort > 0;
        /// <summary>El nombre con que se entra en la sala: el usuario de los ajustes (o el del sistema), sin espacios.</summary>
        public static string RoomUser(AppPrefs p) => (p.User ?? Environment.UserName).Replace(' ', '_');

        /// <summary>El simulador en la carpeta de Open Rails: Program\RunActivity.exe o RunActivity.exe.</summary>
        public static string ExeOf(string orDir) => string.IsNullOrEmpty(orDir) ? null
            : new[] { Path.Combine(orDir, "Program", "RunActivity.exe"), Path.Combine(orDir, "RunActivity.exe") }.FirstOrDefault(File.Exists);

        /// <summary>Explorar la ruta: su primer trayecto (PATHS) con el primer tren de
        /// Content\TRAINS\CONSISTS, a las 12:00, en verano y despejado.</summary>
        public static string ArgsFor(string routeDir)
        {
            string First(string dir, string pattern, string err) => (Directory.Exists(dir) ? Directory.GetFiles(dir, pattern)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault() : null) ?? throw new FileNotFoundException(I18n.T(err));
            var route = Path.GetFullPath(routeDir).TrimEnd('\\', '/');
            var pat = First(Path.Combine(route, "PATHS"), "*.pat", "La ruta no tiene trayectos (PATHS).");
            var con = First(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(route)), "TRAINS", "CONSISTS"), "*.con", "No hay trenes en TRAINS\\CONSISTS.");
            return $"-start -explorer \"{pat}\" \"{con}\" 12:00 1 0";
        }

        /// <summary>Conduce la ruta; termina (con el código de salida del simulador) cuando se cierra.</summary>
        public static async Task<int> RunAsync(string routeDir, AppPrefs prefs = null)
        {
            prefs ??= AppPrefs.Load();
            var exe = ExeOf(prefs.OrDir) ?? throw new FileNotFoundException(I18n.T("No se encuentra RunActivity.exe en la carpeta de Open Rails (ver Ajustes)."));
            var args = ArgsFor(routeDir);
            Running = true;
            try
            {
                Cleanup();   // lo que dejara una sesión que acabó a lo bruto
                Say(CyzyLamps.Install(args, prefs.OrDir));
                PutFiles(prefs, Path.GetDirectoryName(exe));
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
                Link = LocalMapLink.Start();
                if (Link != null) { psi.EnvironmentVariables["SELECTOR_MAP_PORT"] = Link.Port.ToString(); psi.EnvironmentVariables["SELECTOR_MAP_TOKEN"] = Link.Token; }
                if (InRoom(prefs))
                {
                    psi.EnvironmentVariables["SELECTOR_ROOM_HOST"] = prefs.RoomHost;
                    psi.EnvironmentVariables["SELECTOR_ROOM_PORT"] = prefs.RoomPort.ToString();
                    psi.EnvironmentVariables["SELECTOR_ROOM_USER"] = RoomUser(prefs);
                }
                using var p = Process.Start(psi);
                Say(I18n.T("Conduciendo en Open Rails…"));
                await Task.Run(p.WaitForExit);
                return p.ExitCode;
            }
            finally
            {
                Link?.Dispose(); Link = null;
                Cleanup();
                Running = false;
                Say(I18n.T("Open Rails se ha cerrado."));
            }
        }

        static void Say(string s) { if (s != null) Status?.Invoke(s); }

        /// <summary>ReShade junto al simulador (no con CYZYRails ni si ya hay otro dxgi.dll) con los
        /// valores de los ajustes, y el clima elegido en Content; lo que había se guarda para devolverlo.</summary>
        static void PutFiles(AppPrefs p, string exeDir)
        {
            ReShadeFiles.OrDir = p.OrDir;
            var put = new List<(string To, Func<byte[]> Data)>();
            if (p.GfxEnabled && !OrFlavor.IsCyzy(p.OrDir) && !ReShadeFiles.Foreign && File.Exists(Path.Combine(ReShadeDir, "dxgi.dll")))
            {
                foreach (var f in Directory.GetFiles(ReShadeDir, "*", SearchOption.AllDirectories))
                    put.Add((Path.Combine(exeDir, f.Substring(ReShadeDir.Length + 1)), () => File.ReadAllBytes(f)));
                string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                // Inicio abre el menú de ReShade y Bloq Despl activa o quita los efectos (lo que dicen los ajustes).
                put.Add((Path.Combine(exeDir, "ReShade.ini"), () => Encoding.UTF8.GetBytes("[GENERAL]\nPresetPath=.\\SelectOR.ini\nEffectSearchPaths=.\\reshade-shaders\\Shaders\n"
                    + "TextureSearchPaths=.\\reshade-shaders\\Textures\n[INPUT]\nKeyOverlay=36,0,0,0\nKeyEffects=145,0,0,0\n")));
                put.Add((Path.Combine(exeDir, "SelectOR.ini"), () => Encoding.UTF8.GetBytes("Techniques=CAS@CAS.fx,Vibrance@Vibrance.fx,Tonemap@Tonemap.fx,Curves@Curves.fx,"
                    + "LiftGammaGain@LiftGammaGain.fx,Vignette@Vignette.fx" + (p.GfxEdgeAA ? ",SMAA@SMAA.fx" : "") + "\n"
                    + $"[CAS.fx]\nSharpening={N(p.GfxSharpness)}\n[Vibrance.fx]\nVibrance={N(p.GfxVibrance)}\n[Tonemap.fx]\nSaturation={N(p.GfxSaturation)}\nExposure={N(p.GfxBrightness)}\n"
                    + $"[Curves.fx]\nContrast={N(p.GfxContrast)}\n[LiftGammaGain.fx]\nRGB_Gain={N(1 + p.GfxWarmth * 0.2)},1,{N(1 - p.GfxWarmth * 0.2)}\n[Vignette.fx]\nAmount={N(-p.GfxVignette)}\n")));
            }
            var m = p.ClimaEnabled ? ClimaFiles.LoadCached() : null;
            if (m != null)
            {
                // Los grupos elegidos; en el de nubes, la textura elegida en lugar de Clouds01.png.
                var items = m.files.Where(f => p.ClimaGroups.Contains(ClimaFiles.GroupOf(f.name))).ToList();
                var cloud = m.clouds.FirstOrDefault(c => c.sha == p.ClimaClouds);
                if (cloud != null && p.ClimaGroups.Contains("clouds")) { items.RemoveAll(f => f.name.Equals("Clouds01.png", StringComparison.OrdinalIgnoreCase)); items.Add(ClimaFiles.AsItem(cloud)); }
                foreach (var it in items)
                    if (ClimaFiles.CachedPath(it) is string c) put.Add((Path.Combine(ClimaFiles.ContentDir, it.name), () => File.ReadAllBytes(c)));
            }
            int n = 0;
            Directory.CreateDirectory(AppPrefs.Dir);
            foreach (var (to, data) in put)
                try
                {
                    // Cada paso queda apuntado antes de darlo, para deshacerlo aunque el programa se cierre mal.
                    var dirs = new List<string>();
                    for (var d = Path.GetDirectoryName(to); !Directory.Exists(d); d = Path.GetDirectoryName(d)) dirs.Insert(0, d + "\t");
                    File.AppendAllLines(StateFile, dirs);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    var bak = File.Exists(to) ? Path.Combine(Backups, ++n + ".bak") : "";
                    if (bak != "") { Directory.CreateDirectory(Backups); File.Copy(to, bak, true); }
                    File.AppendAllText(StateFile, to + "\t" + bak + "\n");
                    File.WriteAllBytes(to, data());
                }
                catch (Exception e) { Say(Path.GetFileName(to) + ": " + e.Message); }
        }

        /// <summary>Quita lo que se puso para conducir (farolas, ReShade, clima) y devuelve lo que había.</summary>
        public static void Cleanup()
        {
            CyzyLamps.Remove();
            try
            {
                if (!File.Exists(StateFile)) return;
                foreach (var x in File.ReadAllLines(StateFile).Reverse().Select(l => l.Split('\t')))
                    try
                    {
                        if (x[1].Length > 0) File.Copy(x[1], x[0], true);
                        else if (Directory.Exists(x[0])) Directory.Delete(x[0]);
                        else File.Delete(x[0]);
                    }
                    catch { }
                File.Delete(StateFile);
                if (Directory.Exists(Backups)) Directory.Delete(Backups, true);
            }
            catch { }
        }
    }
}
