/*
 * Turns the main match screen into CSV lines of "name;text" for every named text element, leaving
 * out the plug-in's own ml- elements. ExportNow writes those lines at once. Tick is meant to be
 * called every frame: while the match root exists, it keeps the newest snapshot, and on the first
 * frame after the root disappears, it writes that snapshot once. The other static helpers are
 * shared by the rest of the plug-in: tree walking, finding the main document and its elements,
 * timestamped file writing, and inserting a styled button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace MatchTablets;

/// <summary>Exporta la pantalla de partido a CSV; guarda las ayudas de las demas clases.</summary>
public static class Exporter
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MLExport");

    // Ultima foto del partido, se escribe al cerrarse.
    private static List<string> _last;

    public static string ExportNow()
    {
        var root = MatchRoot();
        if (root == null) { return null; }
        return Write("partido", Snapshot(root));
    }

    public static void Tick()
    {
        var root = MatchRoot();
        // The snapshot is taken again every frame, so closing the screen saves what was shown
        // last.
        if (root != null) { _last = Snapshot(root); return; }
        if (_last == null) { return; }
        var lines = _last;
        // _last is cleared before writing, so later frames without a match return early and the
        // close is written only once.
        _last = null;
        Write("partido", lines);
    }

    // name;text de cada TextElement con nombre, sin los nuestros (ml-).
    private static List<string> Snapshot(VisualElement root)
    {
        var lines = new List<string>();
        Walk(root, 0, (e, depth) =>
        {
            var t = e.TryCast<TextElement>();
            // Empty text still gives a line. With stats-button "Stats" and an empty commentary
            // label, the result is "stats-button;Stats" and "commentary;".
            if (t != null && !string.IsNullOrEmpty(e.name) && !e.name.StartsWith("ml-")) { lines.Add(e.name + ";" + t.text); }
        });
        return lines;
    }

    // Recorre el arbol en orden, con la profundidad.
    internal static void Walk(VisualElement e, int depth, Action<VisualElement, int> visit)
    {
        if (e == null) { return; }
        visit(e, depth);
        for (int i = 0; i < e.childCount; i++) { Walk(e[i], depth + 1, visit); }
    }

    internal static VisualElement Root()
    {
        foreach (var d in UnityEngine.Object.FindObjectsOfType<UIDocument>())
            if (d.rootVisualElement != null && d.name == "MainUIDocument") { return d.rootVisualElement; }
        return null;
    }

    internal static VisualElement Find(string name)
    {
        var root = Root();
        return root == null ? null : Runner.FindByName(root, name);
    }

    // La raiz mientras se ve el partido (hay stats-button).
    internal static VisualElement MatchRoot()
    {
        var root = Root();
        return root != null && Runner.FindByName(root, "stats-button") != null ? root : null;
    }

    internal static string Write(string kind, IEnumerable<string> lines)
    {
        string dir = Path.Combine(Paths.BepInExRootPath, "MasterLeague");
        Directory.CreateDirectory(dir);
        // The kind and a millisecond stamp name the file, so several exports of one kind get
        // separate files that sort by time.
        string path = Path.Combine(dir, $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.csv");
        File.WriteAllLines(path, lines);
        Log.LogInfo("Exportado: " + path);
        return path;
    }

    // Boton tras el ancla, con sus clases.
    internal static void AddButton(VisualElement anchor, string name, string text, Action<Button> click)
    {
        var btn = new Button();
        btn.name = name;
        btn.text = text;
        var cls = new Il2CppSystem.Collections.Generic.List<string>(anchor.GetClasses());
        for (int i = 0; i < cls.Count; i++) { btn.AddToClassList(cls[i]); }
        btn.clickable.clicked += (Action)(() =>
        {
            // An exception from the handler sets the button text to ERROR and is logged, so it
            // does not leave the click callback.
            try { click(btn); }
            catch (Exception e) { btn.text = "ERROR"; Log.LogError(e.ToString()); }
        });
        var box = anchor.parent;
        // The new button takes the slot right after the anchor in the anchor's parent, so the
        // anchor must have a parent.
        box.Insert(box.IndexOf(anchor) + 1, btn);
    }
}
