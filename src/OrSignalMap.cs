using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Threading;

namespace SelectOR
{
    /// <summary>
    /// Mapa cabeza → objeto de señal tomado DIRECTAMENTE de OpenRails: se corre su propio pipeline de señales
    /// (BuildSignalWorld + BuildSignalList + AddWorldInfo + SplitBackfacing) por reflexión sobre la TDB y el
    /// tsection.dat ya cargados, y se lee thisRef de cada SignalObject y TDBIndex de cada una de sus cabezas,
    /// así que basta guardar thisRef por cabeza — sin emparejar nada a ojo.
    /// </summary>
    public static class OrSignalMap
    {
        /// <summary>
        /// Not referenced below; each lookup passes its own flags.
        /// </summary>
        private const BindingFlags BF = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Por ítem: thisRef (objeto) y, ordenadas por TDBIndex, las cabezas (TDBIndex) que lo tienen.</summary>
        public sealed class Result
        {
            public int Objects;
            public readonly Dictionary<int, int> ObjectOfItem = new Dictionary<int, int>();
            public readonly List<(int tdb, int objectRef)> Heads = new List<(int, int)>();
        }

        /// <summary>
        /// Carga sigcfg.dat (primero OpenRails\sigcfg.dat de la ruta), arma un Simulator y un Signals sin
        /// llamar a sus constructores y corre el pipeline de señales de OR. Devuelve el resultado, o el error
        /// (tipo, mensaje y las primeras líneas de la pila).
        /// </summary>
        public static (Result result, string error) Build(String orDir, String routeDir, String tdbPath, object tdb, object tsec)
        {
            // An assembly already in the domain is reused by simple name, so the types match those
            // of the tdb and tsec objects passed in. A second copy from orDir would give distinct
            // types, and the SetValue and Invoke calls would reject those objects.
            Assembly Load(String name)
            {
                foreach (Assembly ca in AppDomain.CurrentDomain.GetAssemblies()) if (ca.GetName().Name == name) return ca;
                return Assembly.LoadFrom(Path.Combine(orDir, name + ".dll"));
            }
            // throwOnError is true, so a missing type throws and comes back through the catch as
            // the error text.
            Type T(Assembly a, String cc) { return a.GetType(cc, true); }
            try
            {
                Assembly os = Load("Orts.Simulation"), tf = Load("Orts.Formats.Msts");
                Type tSim = T(os, "Orts.Simulation.Simulator"), tSignals = T(os, "Orts.Simulation.Signalling.Signals"),
                     tSigObj = T(os, "Orts.Simulation.Signalling.SignalObject"),
                     tSigCfg = T(tf, "Orts.Formats.Msts.SignalConfigurationFile");

                // OpenRails\sigcfg.dat de la ruta tiene prioridad; si no existe, el sigcfg.dat de la raíz.
                string cfgPath = Path.Combine(routeDir, "OpenRails", "sigcfg.dat");
                // True only when the file exists under the route's OpenRails subfolder. It goes to
                // the (string, bool) constructor as its second argument.
                var sigFoundAtRouteRoot = File.Exists(cfgPath);
                if (!sigFoundAtRouteRoot)
                {
                    cfgPath = Path.Combine(routeDir, "sigcfg.dat");
                }
                if (!File.Exists(cfgPath)) return (null, "sin sigcfg.dat");
                // When there is no (string, bool) constructor, the single-string constructor is
                // used and the flag is dropped.
                object sigCfg = tSigCfg.GetConstructor(new Type[] { typeof(String), typeof(bool) })
                                        ?.Invoke(new object[] { cfgPath, sigFoundAtRouteRoot })
                                ?? Activator.CreateInstance(tSigCfg, new object[] { cfgPath });

                // Simulator MÍNIMO sin llamar a su ctor: sólo lo que el código de señales lee.
                object sim = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(tSim);
                SetAny(sim, "RoutePath", routeDir);
                SetAny(sim, "TDB", tdb);                                    // → TrackDB
                SetAny(sim, "TSectionDat", tsec);
                object sig = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(tSignals);
                // This runs before any pipeline method, so methods that add to the instance lists
                // or dictionaries do not meet a null field.
                InitCollections(sig, tSignals);
                SetAny(sig, "Simulator", sim);
                SetAny(sig, "trackDB", Get(tdb, "TrackDB"));                // ← el pipeline de señales usa Signals.trackDB,
                // no sim.TDB.TrackDB.
                SetAny(sig, "tsectiondat", tsec);
                SetAny(sig, "tdbfile", tdb);

                // SignalFunctions de Signals se construye a partir de las del sigcfg.
                object sigFunctions = Get(sigCfg, "SignalFunctions");
                // If the sigcfg has no SignalFunctions or Signals has no such field, the field
                // stays null.
                FieldInfo ff = tSignals.GetField("SignalFunctions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (sigFunctions != null && ff != null) ff.SetValue(sig, Activator.CreateInstance(ff.FieldType, new object[] { sigFunctions }));
                SetAny(sig, "ORTSNormalsubtypes", Get(sigCfg, "ORTSNormalSubtypes"));

                // This is the same object stored in Signals.trackDB above. The item table and node
                // list are read from it for the positional arguments.
                object trackDB = Get(tdb, "TrackDB");
                object tt = Get(trackDB, "TrItemTable"), nd = Get(trackDB, "TrackNodes");

                MethodInfo bsw = tSignals.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                    .First(m => m.Name == "BuildSignalWorld");

                // The third parameter's type decides which token is built, so BuildSignalWorld
                // must take at least three parameters.
                var tcType = bsw.GetParameters()[2].ParameterType;
                object token = tcType == typeof(CancellationToken) ? (object)CancellationToken.None : NotCancelled(tcType);
                bsw.Invoke(sig, new object[] { sim, sigCfg, token });

                // BuildSignalList(trItemTable, trackNodes, tsection, tdbFile, ...): el resto de parámetros se crean vacíos.
                MethodInfo bsl = tSignals.GetMethod("BuildSignalList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                var pl = bsl.GetParameters();
                object[] a = new object[pl.Length];
                a[0] = tt; a[1] = nd; a[2] = tsec; a[3] = tdb;
                // Every parameter after the fourth needs a public parameterless constructor.
                // Otherwise CreateInstance throws and the whole build returns an error.
                for (int i = 4; i < pl.Length; i++) a[i] = Activator.CreateInstance(pl[i].ParameterType);
                bsl.Invoke(sig, a);
                // When no signals were found, the speed marking, world info and backfacing split
                // are all skipped.
                if ((int)tSignals.GetField("foundSignals", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(sig) > 0)
                {
                    // Objetos cuyas cabezas son todas de función SPEED pasan a SpeedSignal.
                    SpeedSignals(objsOf(sig, tSignals), sigCfg, tt, tSigObj);
                    Call(sig, tSignals, "AddWorldInfo");
                    Call(sig, tSignals, "SplitBackfacing", tt, nd);
                }

                var res = new Result();
                // Sólo objetos Signal/SpeedSignal; las cabezas se ordenan por TDBIndex y trItemIndex.
                var order = new List<(long k, int tdb, int objRef)>();
                foreach (object go in (Array)Get(sig, "SignalObjects"))
                {
                    if (go == null) continue;
                    string type = (Get(go, "Type") ?? "").ToString();
                    if (type != "Signal" && type != "SpeedSignal") continue;
                    int tref = Convert.ToInt32(Get(go, "thisRef"));
                    res.Objects++;
                    if (Get(go, "SignalHeads") is IEnumerable sh) foreach (object s in sh)
                    {
                        int tdbIdx = Convert.ToInt32(Get(s, "TDBIndex"));
                        // If two heads share a TDBIndex, the one visited later overwrites the
                        // earlier.
                        res.ObjectOfItem[tdbIdx] = tref;
                        // The sort key packs both indexes into one number. For example, TDBIndex
                        // 12 and trItemIndex 3 give 1200003. This orders by TDBIndex and then
                        // trItemIndex only while trItemIndex is below 100000.
                        order.Add((tdbIdx * 100000L + Convert.ToInt32(Get(s, "trItemIndex")), tdbIdx, tref));
                    }
                }
                // OrderBy is stable, so equal keys keep the order in which they were visited.
                foreach (var e in order.OrderBy(k => k.k)) res.Heads.Add((e.tdb, e.objRef));
                return (res, null);
            }
            catch (Exception e)
            {
                // Members called through reflection wrap their exceptions in
                // TargetInvocationException. Unwrapping it reports the real exception.
                var inner = (e as TargetInvocationException)?.InnerException ?? e;
                // Only the first four stack lines are kept, trimmed and joined with " < ".
                return (null, inner.GetType().Name + ": " + inner.Message + " @ " +
                       string.Join(" < ", (inner.StackTrace ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                                                  .Take(4).Select(l => l.Trim())));
            }
        }

        private static Array objsOf(object g, Type tSignals)
        {
            return (Array)Get(g, "SignalObjects");
        }

        /// <summary>
        /// Marca como SpeedSignal los objetos Signal cuyas cabezas tienen todas un tipo de sigcfg
        /// con función SPEED.
        /// </summary>
        private static void SpeedSignals(Array objs, object cfg, object items, Type tSigObj)
        {
            // 'items' is indexed by each head's TDBIndex, so that index must be inside the item
            // table.
            var sig = Get(cfg, "SignalTypes") as IDictionary;
            var sel = (Array)items;
            var st = tSigObj.GetField("Type", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (sig == null || st == null) return;
            var speed = Enum.Parse(st.FieldType, "SpeedSignal");
            foreach (object go in objs)
            {
                // Only objects still typed Signal are considered. An object already marked
                // SpeedSignal is left as it is.
                if (go == null || st.GetValue(go).ToString() != "Signal") continue;
                if (!(Get(go, "SignalHeads") is IEnumerable sh)) continue;
                // 'has' keeps an object with no heads from being marked. A single head whose type
                // is unknown or not SPEED leaves the whole object as Signal.
                bool has = false, ok = true;
                foreach (object s in sh)
                {
                    has = true;
                    string stype = Get(sel.GetValue(Convert.ToInt32(Get(s, "TDBIndex"))), "SignalType") as String;
                    object t = stype != null && sig.Contains(stype) ? sig[stype] : null;
                    if (t == null) { ok = false; break; }
                    object fn = Get(t, "Function") ?? Get(t, "FnType");
                    // Function may be an object carrying MstsFunction; when it has none, the
                    // function value itself is compared.
                    object mf = Get(fn, "MstsFunction") ?? fn;
                    if ((mf ?? "").ToString() != "SPEED") { ok = false; break; }
                }
                if (has && ok) st.SetValue(go, speed);
            }
        }

        /// <summary>Token no cancelado para el tipo de token que espera BuildSignalWorld cuando no es
        /// System.Threading.CancellationToken.</summary>
        private static object NotCancelled(Type t)
        {
            // 1) El Token de un CancellationTokenSource del mismo espacio de nombres.
            Type csts = t.Assembly.GetType(t.Namespace + ".CancellationTokenSource");
            if (csts != null)
            {
                // Only a source with an (Action) constructor is tried; its callback does nothing.
                // The token is used only if its runtime type is exactly the expected one.
                var cinit = csts.GetConstructor(new Type[] { typeof(Action) });
                if (cinit != null)
                {
                    object src = cinit.Invoke(new object[] { (Action)(() => { }) }); // no-op
                    var prop = csts.GetProperty("Token")?.GetValue(src);
                    if (prop != null && prop.GetType() == t) return prop;
                }
            }
            // 2) Un ctor sin argumentos, o con un Func<bool> que nunca pide cancelar.
            foreach (ConstructorInfo c2 in t.GetConstructors(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                var ps = c2.GetParameters();
                // The first constructor that fits wins. A Func<bool> that always returns false
                // never requests cancellation.
                if (ps.Length == 0) return c2.Invoke(null);
                if (ps.Length == 1 && ps[0].ParameterType == typeof(Func<bool>))
                    return c2.Invoke(new object[] { (Func<bool>)(() => false) });
            }
            // 3) Si no: objeto sin inicializar.
            return System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
        }

        private static object Get(object o, String n)
        {
            if (o == null) return null;
            // Base types are walked because reflection on a derived type does not return the
            // private members declared in its bases. Fields are checked before properties at each
            // level.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (f != null) return f.GetValue(f.IsStatic ? null : o);
                PropertyInfo p = t.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (p != null) return p.GetValue(o);
            }
            // Null is returned both for a null object and for a name that is not found, so callers
            // cannot tell the two apart.
            return null;
        }

        /// <summary>
        /// If nothing matches, this returns quietly and the member keeps its previous value. 'o'
        /// must not be null.
        /// </summary>
        private static void SetAny(object o, String n, object v)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (f != null) { f.SetValue(f.IsStatic ? null : o, v); return; }
                PropertyInfo p = t.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (p != null && p.GetSetMethod(true) != null) { p.GetSetMethod(true).Invoke(o, new object[] { v }); return; }
                // This is the fallback for auto-properties that have no setter, written through
                // their compiler-named backing field.
                FieldInfo bf = t.GetField("<" + n + ">k__BackingField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (bf != null) { bf.SetValue(o, v); return; }
            }
        }

        private static void Call(object o, Type t, String m, params object[] a)
        {
            // The first method whose name and argument count match is called. Overloads with the
            // same count are not told apart by argument type.
            foreach (MethodInfo mi in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                if (mi.Name == m && mi.GetParameters().Length == a.Length) { mi.Invoke(o, a); return; }
            throw new MissingMethodException(t.Name, m);
        }

        // Crea vacías las colecciones de instancia (List/Dictionary/SortedList/HashSet) que el ctor,
        // que no se llama, habría creado.
        private static void InitCollections(object o, Type t)
        {
            // A collection whose creation throws is skipped, and its field stays null.
            foreach (FieldInfo fi in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                Type ft = fi.FieldType;
                if (!ft.IsGenericType) continue;
                var def = ft.GetGenericTypeDefinition();
                if (def != typeof(List<>) && def != typeof(Dictionary<,>) && def != typeof(SortedList<,>) && def != typeof(HashSet<>)) continue;
                try { fi.SetValue(o, Activator.CreateInstance(ft)); } catch { }
            }
        }
    }
}
