/*
 * A Harmony prefix on SIDropdown.SetChoices logs the first choices passed in. On its first call
 * only, it also climbs the binding tree above the dropdown's selection node and binds Team and
 * Division paths wherever a friendly or team node shows up. Each successful bind adds an entry to
 * Pending and keeps its callback alive in Keep. Values then arrive through that callback and
 * through Poll, which Runner calls every frame; Poll re-reads every pending key once a second
 * until twelve seconds after the latest bind. Describe turns any TypedValue into one log line,
 * opening lists and records up to a fixed depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using UnityEngine;

namespace MatchTablets;

/// <summary>
/// Desempolva SetChoices (la lista de opciones del dropdown) y pregunta a SU
/// binding subsystem por la cadena Team.Division... para obtener
/// la division ACTUAL del cliente.
/// </summary>
[HarmonyPatch]
public static class DropdownSpy
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("DropdownSpy");

    // Referencias fuertes a los callbacks para que el colector no los recoja.
    public static readonly List<object> Keep = new();

    /// <summary>
    /// Each entry holds a log tag, the Bindings it was bound in and the expression key filled by
    /// TryBindWithinScope. Poll reads that key back through Get on the same Bindings. Entries are
    /// never removed, so only PollUntil stops the reads.
    /// </summary>
    public static readonly List<(string Tag, Bindings Bindings, Bindings.Key Key)> Pending = new();
    /// <summary>
    /// Holds the op_Implicit method found on the first ToSpan call, reused on every later call.
    /// </summary>
    private static MethodInfo _toSpan;
    /// <summary>
    /// Set on the first Probe call, so the tree walk happens once per process even though
    /// SetChoices runs again.
    /// </summary>
    private static bool _probed;
    /// <summary>
    /// Unscaled time after which Poll stops. Each successful bind moves it to 12 seconds past that
    /// moment: a bind at t=100 keeps polling alive until t=112.
    /// </summary>
    public static float PollUntil;
    /// <summary>
    /// Earliest unscaled time for the next poll round, moved one second ahead on each round.
    /// </summary>
    private static float _nextPoll;

    internal static MethodBase TargetMethod()
    {
        // Harmony calls this to choose the patched method: the public instance SetChoices overload
        // with exactly three parameters. First throws if none matches, and that makes patching
        // fail.
        return typeof(SIDropdown).GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name == "SetChoices" && m.GetParameters().Length == 3);
    }

    // IL2CPP quiere ReadOnlySpan, no string.
    public static Il2CppSystem.ReadOnlySpan<char> ToSpan(string str)
    {
        // Searches the static methods of Il2CppSystem.String for the op_Implicit conversion from a
        // managed string. Matching both the return type and the single parameter type skips the
        // other op_Implicit overloads.
        _toSpan ??= typeof(Il2CppSystem.String).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .First(m => m.Name == "op_Implicit" &&
                        m.ReturnType == typeof(Il2CppSystem.ReadOnlySpan<char>) &&
                        m.GetParameters().Length == 1 &&
                        m.GetParameters()[0].ParameterType == typeof(string));
        return (Il2CppSystem.ReadOnlySpan<char>)_toSpan.Invoke(null, new object[] { str });
    }

    /// <summary>Relee el valor de cada vinculo y lo reporta.</summary>
    public static void Poll()
    {
        // Returns early in three cases: nothing is bound yet, the window after the last bind has
        // passed, or less than a second has gone by since the previous round.
        if (Pending.Count == 0 || Time.unscaledTime > PollUntil || Time.unscaledTime < _nextPoll) { return; }
        _nextPoll = Time.unscaledTime + 1f;
        foreach (var item in Pending)
        {
            // Each entry is read in its own try, so one failing key does not stop the rest of the
            // round.
            try
            {
                // Get takes the key by ref, so a local copy is passed instead of the tuple field.
                var key = item.Key;
                var val = item.Bindings.Get(ref key);
                Log.LogInfo($"poll '{item.Tag}' => {(val == null ? "null" : Describe(val, 0))}");
            }
            catch (Exception e) { Log.LogError($"poll {item.Tag}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Empalma una expresion a partir de un nodo del arbol. Si queda enganchada
    /// se anade a Pending; el valor llega por el callback.
    /// </summary>
    private static void TryBind(Bindings bindings, Bindings.Key scope, string path,
                                Il2CppSystem.Object owner, string tag)
    {
        try
        {
            // Joins the tag and path, for example 'nivel3 :: Team.Division.Name'. This text is
            // what the callback, Pending and the bind log all show.
            string captured = tag + " :: " + path;
            var span = ToSpan(path);
            // IL2CPP: el callback se guarda aparte, o el colector lo recoge.
            Bindings.ValueChangedCallback cb = new Action<Bindings.Key, TypedValue>(
                (Bindings.Key key, TypedValue val) =>
                {
                    try { Log.LogInfo($"CB '{captured}' => {Describe(val, 0)}"); }
                    catch (Exception e) { Log.LogError($"cb: {e.Message}"); }
                });
            // Keep holds the delegate, and the closure over captured with it, for as long as the
            // process runs.
            Keep.Add(cb);
            Bindings.Key expr = default;
            // scope is the node key the path is resolved from. On success expr receives the key of
            // the bound expression, and Poll later reads that key.
            bool ok = BindingUtils.TryBindWithinScope(bindings, ref scope, ref span, owner, cb, ref expr);
            if (ok)
            {
                Pending.Add((captured, bindings, expr));
                // Each success restarts the twelve-second polling window.
                PollUntil = Time.unscaledTime + 12;
            }
            Log.LogInfo($"bind '{captured}' ok={ok}");
        }
        catch (Exception e) { Log.LogError($"bind {path}: {e.Message}"); }
    }

    /// <summary>
    /// Camina desde el nodo de seleccion subiendo por los padres, y engancha
    /// rutas Team.Division... donde aparecen nodos friendly o team.
    /// </summary>
    private static void Probe(SIDropdown dd)
    {
        if (_probed) { return; }
        _probed = true;
        var bs = dd.m_bindingSubsystem;
        if (bs == null) { Log.LogWarning("probe: sin bindingSubsystem"); return; }
        var selKey = dd.m_selectionValueBindingKey;
        Bindings.Node origin = null;
        try
        {
            // Turns the dropdown's selection key into its tree node. If that throws, or the result
            // is not a Bindings.Node, nothing is probed.
            var n = bs.GetNode(ref selKey);
            origin = n == null ? null : n.TryCast<Bindings.Node>();
        }
        catch (Exception e) { Log.LogError($"GetNode: {e.Message}"); }
        if (origin == null) { Log.LogWarning("probe: nodo de seleccion null"); return; }

        int level = 0;
        // Climbs toward the root through m_parent. It stops at the root or after 14 nodes, levels
        // 0 to 13.
        for (var node = origin; node != null && level < 14; node = node.m_parent, level++)
        {
            var kids = new StringBuilder();
            int c = 0;
            // Only the first 40 child names go into the log line; the flag scan below looks at
            // every child.
            for (var ch = node.m_firstChild; ch != null && c < 40; ch = ch.m_nextSibling, c++)
            {
                kids.Append(ch.m_name).Append(',');
            }
            string val = "";
            // A node whose value cannot be read is still logged, with an empty value. Values
            // longer than 80 characters are cut.
            try
            {
                var nk = node.m_key;
                var tv = bs.Get(ref nk);
                val = tv == null ? "null" : tv.ToString();
                if (val.Length > 80) { val = val.Substring(0, 80); }
            }
            catch { }
            Log.LogInfo($"NODE[{level}] name='{node.m_name}' val={val} hijos={kids}");

            string lower = (node.m_name ?? "").ToLowerInvariant();
            // Here the paths are bound relative to the friendly node itself. Below, they are bound
            // from the parent with the friendly. prefix, so both resolutions are tried.
            if (lower == "friendly")
            {
                TryBind(bs, node.m_key, "Team.Name", dd, "desde friendly");
                TryBind(bs, node.m_key, "Team.Division.Name", dd, "desde friendly");
                TryBind(bs, node.m_key, "Team.Division.TeamStats.Teams", dd, "desde friendly");
            }
            bool hasFriendly = false, hasTeam = false;
            for (var ch = node.m_firstChild; ch != null; ch = ch.m_nextSibling)
            {
                string cl = (ch.m_name ?? "").ToLowerInvariant();
                if (cl == "friendly") { hasFriendly = true; }
                if (cl == "team") { hasTeam = true; }
            }
            if (hasFriendly)
            {
                TryBind(bs, node.m_key, "friendly.Team.Name", dd, $"nivel{level}");
                TryBind(bs, node.m_key, "friendly.Team.Division.Name", dd, $"nivel{level}");
                TryBind(bs, node.m_key, "friendly.Team.Division.TeamStats.Teams", dd, $"nivel{level}");
            }
            if (hasTeam)
            {
                // Several spellings of the id field are bound, because a path that does not
                // resolve only logs ok=False.
                foreach (string f in new[] { "Team.UniqueId", "Team.UniqueID", "Team.Id",
                    "Team.Division.Name", "Team.Division.NumberOfTeams",
                    "Team.Division.CurrentStage.LeagueTable",
                    "Team.Division.ClubsManagerRepList", "Team.Division.OddsLeagueTableList",
                    "Team.DivisionOrNextDivisionIfNone.CurrentStage.LeagueTable" })
                {
                    TryBind(bs, node.m_key, f, dd, $"nivel{level}");
                }
            }
        }
    }

    // Lee la propiedad publica Value por reflexion.
    private static object ValueOf(TypedValue tv)
    {
        try
        {
            // Reads Value by reflection on the runtime type, so any TypedValue subclass with a
            // public Value property works. A missing property or a throwing getter gives null.
            return tv.GetType().GetProperty("Value", BindingFlags.Public | BindingFlags.Instance)
                ?.GetValue(tv);
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds one line: the IL2CPP type name and the ToString text. For reference values it adds
    /// the referenced type and, for a list or a Record, its contents. Each nested call adds one to
    /// depth, and contents are opened only below depth 4, so at most four levels are expanded.
    /// </summary>
    public static string Describe(TypedValue tv, int depth)
    {
        if (tv == null) { return "null"; }
        var sb = new StringBuilder();
        string str;
        try { str = tv.ToString(); } catch { str = "?"; }
        sb.Append(tv.GetIl2CppType().Name).Append(" '").Append(str).Append("'");

        var rtv = tv.TryCast<ReferenceTypedValue>();
        if (rtv != null && depth < 4)
        {
            var o = ValueOf(rtv) as Il2CppSystem.Object;
            if (o != null)
            {
                sb.Append(" ref=").Append(o.GetIl2CppType().FullName);
                var list = o.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
                if (list != null)
                {
                    sb.Append(" LIST(").Append(list.Count).Append(")[");
                    // A list reached directly shows only its first three items.
                    for (int i = 0; i < list.Count && i < 3; i++)
                    {
                        sb.Append(Describe(list[i], depth + 1)).Append(" | ");
                    }
                    sb.Append(']');
                }
                var rec = o.TryCast<Record>();
                if (rec != null)
                {
                    sb.Append(" {");
                    // Record keys are copied into a list so they can be indexed. Each key is shown
                    // by its property description when one is found, and otherwise by its number.
                    var keysLst = new Il2CppSystem.Collections.Generic.List<uint>(rec.Keys.Cast<Il2CppSystem.Collections.Generic.IEnumerable<uint>>());
                    for (int i = 0; i < keysLst.Count; i++)
                    {
                        uint k = keysLst[i];
                        string kn;
                        try { kn = DynamicReference.GetPropertyDescriptionInternal(k); }
                        catch { kn = null; }
                        sb.Append(" ").Append(String.IsNullOrEmpty(kn) ? k.ToString() : kn).Append("=");
                        var v = rec[k];
                        string vs;
                        // A plain field value is shown as type:text, cut to 120 characters. For
                        // nested records and lists, that text is replaced below.
                        try { vs = v == null ? "null" : v.GetIl2CppType().Name + ":" + v.ToString(); } catch { vs = "?"; }
                        if (vs.Length > 120) { vs = vs.Substring(0, 120); }
                        var rv = v == null ? null : v.TryCast<ReferenceTypedValue>();
                        if (rv != null)
                        {
                            var ro = ValueOf(rv) as Il2CppSystem.Object;
                            if (ro != null && ro.TryCast<Record>() != null)
                            {
                                vs = Describe(v, depth + 1);
                            }
                            else if (ro != null)
                            {
                                var lst = ro.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
                                if (lst != null)
                                {
                                    var q = new StringBuilder($"List({lst.Count})[");
                                    // A list inside a record shows only its first two items, for
                                    // example List(5)[a | b | ].
                                    for (int j = 0; j < lst.Count && j < 2; j++)
                                    {
                                        q.Append(Describe(lst[j], depth + 1)).Append(" | ");
                                    }
                                    vs = q.Append(']').ToString();
                                }
                                else { vs += " obj=" + ro.GetIl2CppType().FullName; }
                            }
                        }
                        sb.Append(vs).Append(';');
                    }
                    sb.Append(" }");
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Logs at most the first 15 choices, then walks the binding tree once per session (Probe).
    /// Every error is caught so the game's SetChoices still runs.
    /// </summary>
    static void Prefix(SIDropdown __instance, Il2CppSystem.Collections.Generic.List<TypedValue> choices)
    {
        try
        {
            // A null choices list logs nothing and skips Probe as well.
            if (choices == null) { return; }
            var sb = new StringBuilder();
            sb.Append($"SetChoices dropdown='{__instance.name}' n={choices.Count}");
            for (int i = 0; i < choices.Count && i < 15; i++)
            {
                sb.Append($"\n   [{i}] ").Append(Describe(choices[i], 0));
            }
            Log.LogInfo(sb.ToString());
            Probe(__instance);
        }
        catch (Exception e) { Log.LogError("spy: " + e.Message); }
    }
}
