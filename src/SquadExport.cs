using System.Collections.Generic;
using UnityEngine.UIElements;

namespace MatchTablets;

/// <summary>
/// La lista de la plantilla solo construye las filas visibles: se guarda cada fila vista,
/// asi al desplazarla se juntan todas.
/// </summary>
public static class SquadExport
{
    // Fila por su primer texto; gana el ultimo texto visto.
    private static readonly Dictionary<string, string> Rows = new();

    public static void Tick()
    {
        var list = Exporter.Find("squad-list");
        if (list == null) { return; }
        for (int i = 0; i < list.childCount; i++)
        {
            var texts = new List<string>();
            Exporter.Walk(list[i], 0, (e, depth) =>
            {
                var t = e.TryCast<TextElement>();
                if (t != null) { texts.Add(t.text); }
            });
            if (texts.Count > 0) { Rows[texts[0]] = string.Join(";", texts); }
        }
    }

    /// <summary>Pone "Exportar plantilla" junto a la lista.</summary>
    public static void EnsureButton()
    {
        var list = Exporter.Find("squad-list");
        if (list == null || Exporter.Find("ml-squad-button") != null) { return; }
        Exporter.AddButton(list, "ml-squad-button", "Exportar plantilla", b =>
        {
            if (Rows.Count == 0) { b.text = "SIN JUGADORES"; return; }
            Exporter.Write("plantilla", Rows.Values);
            b.text = $"EXPORTADO ({Rows.Count})";
        });
    }
}
