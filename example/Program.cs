// The start: plays BepInEx and the game around the plug-in, through the stand-ins in stubs/.
using BepInEx;
using MatchTablets;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Values = Il2CppSystem.Collections.Generic.List<SI.Bindable.TypedValue>;

// The plug-in writes under Paths.BepInExRootPath plus MasterLeague, so the root is set next to the
// binary before anything loads. The folder is emptied so the listing at the end holds only this
// run's files.
Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
string folder = Path.Combine(Paths.BepInExRootPath, "MasterLeague");
if (Directory.Exists(folder)) { Directory.Delete(folder, true); }

// The match screen: root > box > column > wrapper > stats-button, and the labels.
var root = new VisualElement { name = "root" };
var parent = root;
// parent is read as the receiver before the assignment, so each new element goes inside the
// previous one, giving box > column > wrapper.
foreach (string name in new[] { "box", "column", "wrapper" }) { parent.Add(parent = new VisualElement { name = name }); }
var stats = new Button { name = "stats-button", text = "Estadisticas" };
// Exporter.AddButton copies the anchor's classes, so buttons added next to this one also get
// match-button. Exporter.MatchRoot counts the screen as a match only while stats-button exists.
stats.AddToClassList("match-button");
parent.Add(stats);
foreach (var (name, text) in new[] { ("home-team", "Atletico Norte"), ("score", "1 - 0"), ("away-team", "Real Sur") }) { root.Add(new Label { name = name, text = text }); }
var commentary = new Label { name = "commentary", text = "" };
root.Add(commentary);
// Exporter.Root looks for this exact document name; the stub constructor puts the document in
// Object.Live, where FindObjectsOfType finds it.
var doc = new UIDocument { name = "MainUIDocument", rootVisualElement = root };

// Each frame adds seconds to Time.unscaledTime and calls Update on every live MonoBehaviour.
void Frames(int count, float seconds) { for (int i = 0; i < count; i++) { MonoBehaviour.RunFrame(seconds); } }
void Say(string what) => Console.WriteLine("--- " + what);
Values Choices(params string[] texts) { var list = new Values(); foreach (var t in texts) { list.Add(new TypedValue(t)); } return list; }
Button Click(string name)
{
    var b = (Button)root.Find(name);
    b.Click();
    Say($"click {name}: '{b.text}'");
    return b;
}

new Plugin().Load();
Frames(5, 0.25f);
// Each text stays for three frames, but MatchReport stores a text that repeats on consecutive
// frames only once.
foreach (string text in new[] { "Saque inicial", "Gol de Atletico Norte", "Tarjeta amarilla a Real Sur" })
{
    commentary.text = text;
    Frames(3, 0.1f);
}
var export = Click("ml-export-button");
Frames(4, 1f);
Say($"3 s despues: '{export.text}'");
Click("ml-report-button");

Say("Ctrl+Shift+D pulsado y mantenido");
// Virtual-key codes for Ctrl, Shift and D, held for three frames; the tests expect a single dump
// for the whole press.
foreach (int key in new[] { 0x11, 0x10, 0x44 }) { Keyboard.SetKeyDown(key, 1); }
Frames(3, 0.1f);
foreach (int key in new[] { 0x11, 0x10, 0x44 }) { Keyboard.SetKeyDown(key, 0); }

Say("se abre el menu del partido");
var menu = new VisualElement { name = "match-menu" };
menu.Add(new Button { name = "menu-resume", text = "Continuar" });
root.Add(menu);
Frames(2, 0.1f);
Click("ml-menu-export");
root.Remove(menu);

Say("plantilla: filas A y B, luego B y C");
var squad = new VisualElement { name = "squad-list" };
root.Add(squad);
foreach (var rows in new[] { new[] { "Alvarez;POR;88", "Benitez;DFC;81" }, new[] { "Benitez;DFC;82", "Castro;MC;79" } })
{
    // Old rows are removed before new ones are built. Benitez appears on both pages and
    // SquadExport keys rows by their first text, so the 82 row replaces the 81 row and the export
    // has three rows.
    while (squad.childCount > 0) { squad.Remove(squad[0]); }
    foreach (string row in rows)
    {
        var line = new VisualElement();
        foreach (string cell in row.Split(';')) { line.Add(new Label { text = cell }); }
        squad.Add(line);
    }
    Frames(2, 0.6f);
}
Click("ml-squad-button");

Say("dropdown de rivales de un amistoso");
var bindings = new Bindings();
var friendly = bindings.Add(bindings.Add(null, "Game"), "friendly");
var team = bindings.Add(friendly, "Team");
bindings.Add(team, "Name", new TypedValue("Atletico Norte"));
var division = bindings.Add(team, "Division");
bindings.Add(division, "Name", new TypedValue("Segunda"));
bindings.Add(bindings.Add(division, "TeamStats"), "Teams", new ReferenceTypedValue("3 equipos", Choices("Atletico Norte", "Real Sur", "Union Este")));
// The tree is Game > friendly > Team > Division > TeamStats > Teams. The selection key is the
// Rival node under friendly, so the prefix climbs to friendly and reads the teams. Of the four
// choices, only Real Sur and Union Este stay.
var dropdown = new SI.Core.SIDropdown { name = "friendly-rival", m_bindingSubsystem = bindings, m_selectionValueBindingKey = bindings.Add(friendly, "Rival").m_key };
dropdown.SetChoices(Choices("Real Sur", "Deportivo Oeste", "Union Este", "Sporting Capital"), null, true);
Say("el dropdown muestra: " + string.Join(", ", Enumerable.Range(0, dropdown.Choices.Count).Select(i => dropdown.Choices[i])));
Frames(2, 1f);

Say("se cierra el partido");
// With the document out of Object.Live, MatchRoot is null, so the next frames write the last match
// snapshot.
UnityEngine.Object.Live.Remove(doc);
Frames(2, 1f);
foreach (string file in Directory.GetFiles(folder).Order())
{
    Say(Path.GetFileName(file));
    Console.WriteLine(File.ReadAllText(file).TrimEnd());
}
