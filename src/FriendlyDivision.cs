using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using SI.Bindable;
using SI.Core;

namespace MatchTablets;

/// <summary>
/// En un amistoso, deja en el dropdown solo los rivales de la division ACTUAL del club, leida
/// de la cadena Team.Division del nodo friendly.
/// </summary>
[HarmonyPatch]
public static class FriendlyDivision
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("FriendlyDivision");

    private static MethodBase TargetMethod() => DropdownSpy.TargetMethod();

    /// <summary>
    /// Sin nodo friendly, sin vinculo o sin ningun equipo entre las opciones, estas quedan como
    /// venian. Los errores se registran y el SetChoices del juego sigue.
    /// </summary>
    static void Prefix(SIDropdown __instance, ref Il2CppSystem.Collections.Generic.List<TypedValue> choices)
    {
        try
        {
            var bs = __instance.m_bindingSubsystem;
            if (bs == null || choices == null) { return; }
            var selKey = __instance.m_selectionValueBindingKey;
            var node = bs.GetNode(ref selKey)?.TryCast<Bindings.Node>();
            while (node != null && (node.m_name ?? "").ToLowerInvariant() != "friendly") { node = node.m_parent; }
            if (node == null) { return; }

            Bindings.ValueChangedCallback cb = new Action<Bindings.Key, TypedValue>((Bindings.Key key, TypedValue val) => { });
            DropdownSpy.Keep.Add(cb);
            var scope = node.m_key;
            var span = DropdownSpy.ToSpan("Team.Division.TeamStats.Teams");
            Bindings.Key expr = default;
            if (!BindingUtils.TryBindWithinScope(bs, ref scope, ref span, __instance, cb, ref expr)) { return; }
            var teams = bs.Get(ref expr)?.TryCast<ReferenceTypedValue>()?.Value?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
            if (teams == null) { return; }

            var names = new HashSet<string>();
            for (int i = 0; i < teams.Count; i++) { names.Add(teams[i]?.ToString()); }
            var kept = new Il2CppSystem.Collections.Generic.List<TypedValue>();
            for (int i = 0; i < choices.Count; i++)
            {
                if (names.Contains(choices[i]?.ToString())) { kept.Add(choices[i]); }
            }
            if (kept.Count == 0) { return; }
            Log.LogInfo($"'{__instance.name}': {kept.Count} de {choices.Count} rivales de la division");
            choices = kept;
        }
        catch (Exception e) { Log.LogError("friendly: " + e.Message); }
    }
}
