using System.Collections.Generic;
using UnityEngine.UIElements;

namespace MatchTablets;

/// <summary>Junta los comentarios del partido y los guarda como informe.</summary>
public static class MatchReport
{
    private static readonly List<string> Lines = new();

    /// <summary>Cada frame: anade cada texto nuevo del comentario; sin partido, empieza de cero.</summary>
    public static void Tick()
    {
        var root = Exporter.MatchRoot();
        if (root == null) { Lines.Clear(); return; }
        var label = Runner.FindByName(root, "commentary")?.TryCast<TextElement>();
        if (label == null || string.IsNullOrEmpty(label.text)) { return; }
        // Un texto que sigue en pantalla varios frames cuenta una vez.
        if (Lines.Count > 0 && Lines[Lines.Count - 1] == label.text) { return; }
        Lines.Add(label.text);
    }

    /// <summary>Pone el boton "Informe" junto al de estadisticas.</summary>
    public static void EnsureButton()
    {
        var root = Exporter.MatchRoot();
        if (root == null || Runner.FindByName(root, "ml-report-button") != null) { return; }
        Exporter.AddButton(Runner.FindByName(root, "stats-button"), "ml-report-button", "Informe", b =>
        {
            if (Lines.Count == 0) { b.text = "SIN COMENTARIOS"; return; }
            Exporter.Write("informe", Lines);
            b.text = "GUARDADO";
        });
    }
}
