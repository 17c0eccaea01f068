/*
 * Entry point of the plugin: it registers and attaches a per-frame Runner, then applies the
 * Harmony patches in FriendlyDivision and DropdownSpy. Runner's Update watches for a held key
 * combination with edge detection and ticks several helpers every frame, each behind its own try.
 * Once a second it also repeats button setup and the exporter tick. Runner's own export button is
 * placed next to the stats button in MainUIDocument, shows the result of the last export for three
 * seconds, and then gets its label back.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UIElements;

namespace MatchTablets;

[BepInPlugin("telnotro.matchtablets", "Master League MOD", "2.4.0")]
public class Plugin : BasePlugin
{
    public override void Load()
    {
        // The injected type must be registered with IL2CPP before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<Runner>();
        AddComponent<Runner>();
        try
        {
            // FriendlyDivision and DropdownSpy are patched with the same instance. A failure is
            // logged and loading continues.
            var harmony = new Harmony("telnotro.matchtablets");
            harmony.PatchAll(typeof(FriendlyDivision));
            harmony.PatchAll(typeof(DropdownSpy));
        }
        catch (System.Exception e) { Log.LogError("Harmony: " + e); }
        Log.LogInfo("Master League MOD cargado");
    }
}

public class Runner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates injected components through this pointer constructor.
    /// </summary>
    public Runner(System.IntPtr ptr) : base(ptr) { }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Whether the combination was held in the previous frame.
    /// </summary>
    private bool _dWas;

    private void Update()
    {
        // Ctrl+Shift+D dispara el volcado (no depende del boton).
        try
        {
            // 0x8000 is the GetAsyncKeyState bit that is set while a key is down. Nothing counts
            // as pressed while the game window is not focused.
            bool ctrl = Application.isFocused && (GetAsyncKeyState(0x11) & 0x8000) != 0 && (GetAsyncKeyState(0x10) & 0x8000) != 0;
            bool d = ctrl && (GetAsyncKeyState(0x44) & 0x8000) != 0;
            // Dump.Run fires only on the frame the combination goes from up to down, so holding it
            // does not repeat the dump.
            if (d && !_dWas) Dump.Run();
            _dWas = d;
        }
        catch { }

        // Each tick has its own try, so a failure in one does not skip the ones after it.
        try { SquadExport.Tick(); } catch { }
        try { MatchMenu.Tick(); } catch { }
        try { MatchReport.Tick(); } catch { }
        try { DropdownSpy.Poll(); } catch { }
        // Everything below runs at most once per second of unscaled time.
        if (Time.unscaledTime < _next) { return; }
        _next = Time.unscaledTime + 1f;
        try { MatchReport.EnsureButton(); } catch (System.Exception e) { BepInEx.Logging.Logger.CreateLogSource("MLReport").LogError("boton: " + e.Message); }
        try { SquadExport.EnsureButton(); } catch (System.Exception e) { BepInEx.Logging.Logger.CreateLogSource("MLSquad").LogError("boton: " + e.Message); }
        try { EnsureButton(); } catch (System.Exception e) { BepInEx.Logging.Logger.CreateLogSource("MLExport").LogError("boton: " + e.Message); }
        try { Exporter.Tick(); }
        catch (System.Exception e) { BepInEx.Logging.Logger.CreateLogSource("MLExport").LogError("Tick: " + e.Message); }
    }

    /// <summary>Exporta ahora y refleja el resultado en el boton.</summary>
    private void DoExport(Button b)
    {
        try
        {
            string p = Exporter.ExportNow();
            // A null path from ExportNow is shown with the no-match label.
            if (b != null) b.text = p != null ? "EXPORTADO" : "SIN PARTIDO";
        }
        catch (System.Exception e)
        {
            if (b != null) b.text = "ERROR";
            BepInEx.Logging.Logger.CreateLogSource("MLExport").LogError(e.ToString());
        }
        // Whether the export worked or not, EnsureButton sets the label back to Exportar once
        // three seconds have passed.
        _expReset = Time.unscaledTime + 3f;
    }

    private float _next, _expReset;
    private Button _btn;

    internal static VisualElement FindByName(VisualElement e, string n)
    {
        // Searches depth-first, each parent before its children, and returns the first element
        // with the name, or null.
        if (e.name == n) return e;
        for (int i = 0; i < e.childCount; i++)
        {
            var f = FindByName(e[i], n);
            if (f != null) return f;
        }
        return null;
    }

    private void EnsureButton()
    {
        // Restores the label after DoExport's three-second window. A value of 0 means no reset is
        // waiting.
        if (_expReset > 0f && Time.unscaledTime > _expReset)
        {
            _expReset = 0f;
            if (_btn != null) _btn.text = "Exportar";
        }
        UIDocument doc = null;
        foreach (var d in UnityEngine.Object.FindObjectsOfType<UIDocument>())
            if (d.rootVisualElement != null && d.name == "MainUIDocument") { doc = d; break; }
        if (doc == null) { return; }
        var root = doc.rootVisualElement;
        // boton "Stats": insertamos nuestro boton junto a el
        var stats = FindByName(root, "stats-button");
        if (stats == null) { return; }
        // This runs every second, so an element that already has this name prevents a second
        // button.
        if (FindByName(root, "ml-export-button") != null) { return; }
        var btn = new Button();
        btn.name = "ml-export-button";
        btn.text = "Exportar";
        try
        {
            // Copying the stats button's USS classes gives the new button the same look. If that
            // fails, the button is only left without those classes.
            var cls = new Il2CppSystem.Collections.Generic.List<string>(stats.GetClasses());
            for (int i = 0; i < cls.Count; i++) { btn.AddToClassList(cls[i]); }
        }
        catch { }
        btn.style.marginLeft = 6;
        btn.style.alignSelf = Align.Center;
        btn.clickable.clicked += (System.Action)(() => { DoExport(btn); });
        // The button goes right after the stats button's grandparent inside that element's parent.
        // If the stats button has no grandparent, it goes right after the stats button itself.
        var col = (stats.parent != null && stats.parent.parent != null) ? stats.parent.parent : stats;
        var box = col.parent;
        box.Insert(box.IndexOf(col) + 1, btn);
        _btn = btn;
        BepInEx.Logging.Logger.CreateLogSource("MLExport").LogInfo("Boton Exportar insertado");
    }
}
