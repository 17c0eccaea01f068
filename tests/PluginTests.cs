/*
 * Exercises the plug-in end to end through xunit, using the stubs. The static constructor sends
 * Console output into one shared StringWriter and loads the plug-in once. Each test instance first
 * closes any screen left by the previous test, then points the root path at a fresh temporary
 * folder and marks the current log length, so Log and Files see only this test's output. The tests
 * build screens, advance frames, click buttons, and check the written CSV files and log lines.
 */
using System.Reflection;
using BepInEx;
using MatchTablets;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Values = Il2CppSystem.Collections.Generic.List<SI.Bindable.TypedValue>;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in is loaded once, as the game does; each test starts with no screen and an empty folder.
public class PluginTests
{
    private static readonly StringWriter Out = new();
    private readonly int _mark;

    static PluginTests()
    {
        Console.SetOut(Out);
        new Plugin().Load();
    }

    public PluginTests()
    {
        // Closing comes before the path changes, so a match the previous test left open is written
        // into that test's folder, and per-match state such as the report lines is reset.
        Close();
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory().FullName;
        _mark = Out.GetStringBuilder().Length;
    }

    private string Log => Out.ToString()[_mark..];

    private static void Frames(int count, float seconds = 0.1f)
    {
        for (int i = 0; i < count; i++) { MonoBehaviour.RunFrame(seconds); }
    }

    private static void Close()
    {
        // Only documents are removed; the Runner the plug-in added stays live for later tests.
        UnityEngine.Object.Live.RemoveAll(o => o is UIDocument);
        Frames(2, 1f);
    }

    private static string[] Files(string kind)
    {
        string dir = Path.Combine(Paths.BepInExRootPath, "MasterLeague");
        // The folder is created on the first write, so a test that wrote nothing gets an empty
        // array.
        return Directory.Exists(dir) ? Directory.GetFiles(dir, kind + "-*.csv") : [];
    }

    // root > box > column > wrapper > stats-button, and the commentary label.
    private static VisualElement Match()
    {
        var root = new VisualElement { name = "root" };
        var parent = root;
        foreach (string name in new[] { "box", "column", "wrapper" }) { parent.Add(parent = new VisualElement { name = name }); }
        var stats = new Button { name = "stats-button", text = "Stats" };
        stats.AddToClassList("match-button");
        parent.Add(stats);
        root.Add(new Label { name = "commentary", text = "" });
        // The stub constructor registers the document in Object.Live, so the object is not stored.
        new UIDocument { name = "MainUIDocument", rootVisualElement = root };
        return root;
    }

    private static Values Choices(params string[] texts)
    {
        var list = new Values();
        foreach (string text in texts) { list.Add(new TypedValue(text)); }
        return list;
    }

    // The choices shown by a rival dropdown under scope, whose Team.Division has the teams Norte, Sur and Este.
    private static string[] Shown(string scope, Values choices)
    {
        var b = new Bindings();
        // scope names the node above Team and Rival; only "friendly" makes the prefix filter the
        // choices.
        var top = b.Add(b.Add(null, "Game"), scope);
        var division = b.Add(b.Add(top, "Team"), "Division");
        b.Add(division, "Name", new TypedValue("Primera"));
        b.Add(b.Add(division, "TeamStats"), "Teams", new ReferenceTypedValue("equipos", Choices("Norte", "Sur", "Este")));
        var dd = new SIDropdown { name = "rival", m_bindingSubsystem = b, m_selectionValueBindingKey = b.Add(top, "Rival").m_key };
        dd.SetChoices(choices, null, false);
        return Enumerable.Range(0, dd.Choices.Count).Select(i => dd.Choices[i].ToString()).ToArray();
    }

    [Fact]
    public void LoadAddsTheRunner()
    {
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Runner>());
        // The stub's ManualLogSource pads the level to seven characters, which gives "[Info   :".
        Assert.Contains("[Info   :Master League MOD] Master League MOD cargado", Out.ToString());
    }

    [Fact]
    public void ExportButtonWritesTheMatchScreen()
    {
        var root = Match();
        Frames(3, 1f);
        var box = root.Find("box");
        // The export button is the last child of box, after column, so box[1] below is that
        // button.
        Assert.Equal(new[] { "column", "ml-export-button" }, new[] { box[0].name, box[box.childCount - 1].name });
        var button = (Button)box[1];
        button.Click();
        Assert.Equal("EXPORTADO", button.text);
        Assert.Equal(new[] { "stats-button;Stats", "commentary;" }, File.ReadAllLines(Assert.Single(Files("partido"))));
        Frames(4, 1f);
        // After four one-second frames, the button text is back to Exportar.
        Assert.Equal("Exportar", button.text);
        // Without stats-button, MatchRoot is null, so ExportNow returns null, the text becomes SIN
        // PARTIDO and no file is written.
        root.Find("wrapper").Remove(root.Find("stats-button"));
        button.Click();
        Assert.Equal("SIN PARTIDO", button.text);
        Assert.Single(Files("partido"));
    }

    [Fact]
    public void ClosingTheMatchExportsItOnce()
    {
        Match();
        Frames(1, 1f);
        Close();
        Assert.Single(Files("partido"));
        Frames(2, 1f);
        // A split into two parts means "partido-" appears once in the log: two more frames after
        // the close write nothing.
        Assert.Equal(2, Log.Split("partido-").Length);
    }

    [Fact]
    public void CtrlShiftDDumpsOncePerPress()
    {
        Match();
        foreach (int key in new[] { 0x11, 0x10, 0x44 }) { Keyboard.SetKeyDown(key, 1); }
        Frames(3);
        // D is released for one frame and pressed again, which is a second press. Split length 3
        // means exactly two dumps over five frames.
        Keyboard.SetKeyDown(0x44, 0);
        Frames(1);
        Keyboard.SetKeyDown(0x44, 1);
        Frames(1);
        foreach (int key in new[] { 0x11, 0x10, 0x44 }) { Keyboard.SetKeyDown(key, 0); }
        Assert.Equal(3, Log.Split("Button#stats-button.match-button 'Stats'").Length);
    }

    [Fact]
    public void SpyLogsChoicesProbesAndPolls()
    {
        // The private static flag is reset by reflection, so the probe lines are logged in this
        // test whatever order the tests run in.
        typeof(DropdownSpy).GetField("_probed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        var record = new SI.Core.Record();
        record[1] = new TypedValue("Sur");
        record[2] = new TypedValue("9");
        // Only field 1 gets a name, so the log shows Nombre for it and the bare key 2 for the
        // other field.
        DynamicReference.Names[1] = "Nombre";
        var choices = Choices("Libre");
        choices.Add(new ReferenceTypedValue("ficha", record));
        Shown("friendly", choices);
        Assert.Contains("n=2", Log);
        Assert.Contains("{ Nombre=TypedValue:Sur; 2=TypedValue:9; }", Log);
        Assert.Contains("NODE[1] name='friendly' val=null hijos=Team,Rival,", Log);
        Assert.Contains("bind 'desde friendly :: Team.Division.Name' ok=True", Log);
        Assert.Contains("bind 'desde friendly :: Team.Name' ok=False", Log);
        Frames(1, 1f);
        Assert.Contains("poll 'desde friendly :: Team.Division.Name' => TypedValue 'Primera'", Log);
        // After a twelve-second frame the spy stops polling, so the following frame logs no poll.
        Frames(1, 12f);
        int mark = Log.Length;
        Frames(1, 1f);
        Assert.DoesNotContain("poll", Log[mark..]);
    }

    [Fact]
    public void FriendlyKeepsOnlyTheDivisionsTeams()
    {
        // Kept choices stay in their original order. Under "league" nothing is filtered, and a
        // friendly list with no division team is left as it came.
        Assert.Equal(new[] { "Sur", "Norte" }, Shown("friendly", Choices("Sur", "Oeste", "Norte", "Centro")));
        Assert.Contains("'rival': 2 de 4 rivales de la division", Log);
        Assert.Equal(new[] { "Sur", "Oeste" }, Shown("league", Choices("Sur", "Oeste")));
        Assert.Equal(new[] { "Oeste", "Centro" }, Shown("friendly", Choices("Oeste", "Centro")));
    }

    [Fact]
    public void ReportKeepsEachCommentaryOnce()
    {
        var root = Match();
        // Each text stays for two frames and the repeats are consecutive, so the report has three
        // lines.
        foreach (string text in new[] { "Saque", "Saque", "Gol", "Falta", "Falta" })
        {
            ((Label)root.Find("commentary")).text = text;
            Frames(2);
        }
        Frames(1, 1f);
        var button = (Button)root.Find("ml-report-button");
        button.Click();
        Assert.Equal("GUARDADO", button.text);
        Assert.Equal(new[] { "Saque", "Gol", "Falta" }, File.ReadAllLines(Assert.Single(Files("informe"))));
        // The close clears the collected lines, so the new match's button finds none and writes no
        // second file.
        Close();
        root = Match();
        Frames(1, 1f);
        button = (Button)root.Find("ml-report-button");
        button.Click();
        Assert.Equal("SIN COMENTARIOS", button.text);
        Assert.Single(Files("informe"));
    }

    [Fact]
    public void SquadGathersTheRowsSeenWhileScrolling()
    {
        var list = new VisualElement { name = "squad-list" };
        Match().Add(list);
        // The second page removes A and changes B to 81. Rows are keyed by first text, so B keeps
        // the last value seen and the export has three rows.
        foreach (var rows in new[] { new[] { "A;90", "B;80" }, new[] { "B;81", "C;70" } })
        {
            while (list.childCount > 0) { list.Remove(list[0]); }
            foreach (string row in rows)
            {
                var line = new VisualElement();
                foreach (string cell in row.Split(';')) { line.Add(new Label { text = cell }); }
                list.Add(line);
            }
            Frames(2, 0.6f);
        }
        // AddButton puts the button after the list in the list's parent, the match root.
        var button = (Button)list.parent.Find("ml-squad-button");
        button.Click();
        Assert.Equal("EXPORTADO (3)", button.text);
        Assert.Equal(new[] { "A;90", "B;81", "C;70" }, File.ReadAllLines(Assert.Single(Files("plantilla"))));
    }

    [Fact]
    public void MatchMenuGetsOneExportItem()
    {
        var menu = new VisualElement { name = "match-menu" };
        menu.Add(new Button());
        Match().Add(menu);
        Frames(2);
        // Two frames still leave one added item, because Tick skips a menu that already holds
        // ml-menu-export.
        Assert.Equal(2, menu.childCount);
        ((Button)menu[1]).Click();
        Assert.Single(Files("partido"));
    }
}
