/*
 * Logs, for each UIDocument that FindObjectsOfType returns, a header with its name and then one
 * line per element of its visual tree, in depth-first order. The lines come from Exporter.Walk
 * starting at depth 1, so every element is indented under its document line. A test expects a line
 * such as "Button#stats-button.match-button 'Stats'". With no document at all, it logs a warning
 * and returns.
 */
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace MatchTablets;

/// <summary>Vuelca al log el arbol de cada UIDocument (Ctrl+Shift+D).</summary>
public static class Dump
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MLDump");

    public static void Run()
    {
        var docs = UnityEngine.Object.FindObjectsOfType<UIDocument>();
        if (docs.Length == 0) { Log.LogWarning("no hay UIDocument"); return; }
        foreach (var d in docs)
        {
            Log.LogInfo($"UIDocument '{d.name}'");
            // Una linea por elemento: sangria, tipo, #nombre, .clases y 'texto'.
            Exporter.Walk(d.rootVisualElement, 1, (e, depth) =>
            {
                var sb = new StringBuilder(new string(' ', depth * 2)).Append(e.GetIl2CppType().Name);
                if (!string.IsNullOrEmpty(e.name)) { sb.Append('#').Append(e.name); }
                var cls = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
                for (int i = 0; i < cls.Count; i++) { sb.Append('.').Append(cls[i]); }
                var t = e.TryCast<TextElement>();
                if (t != null) { sb.Append(" '").Append(t.text).Append('\''); }
                Log.LogInfo(sb.ToString());
            });
        }
    }
}
