using BepInEx.Logging;

namespace MatchTablets;

/// <summary>Anade "Exportar partido" al menu del partido; el juego lo rehace cada vez que se abre.</summary>
public static class MatchMenu
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MLMenu");

    public static void Tick()
    {
        var menu = Exporter.Find("match-menu");
        if (menu == null || menu.childCount == 0 || Runner.FindByName(menu, "ml-menu-export") != null) { return; }
        Exporter.AddButton(menu[menu.childCount - 1], "ml-menu-export", "Exportar partido",
            b => Log.LogInfo(Exporter.ExportNow() ?? "SIN PARTIDO"));
    }
}
