/*
 * Builds the German player-facing text for chaos items. Hud returns two control tips and ShortHint
 * a one-line hint per kind. Info assembles a multi-line page from a ChaosSpec, with a word-wrapped
 * description and numbers in German formatting.
 */
using System.Text;

namespace VideoChaos;

/// <summary>Player-facing rule text.</summary>
internal static class ChaosHelp {
    /// <summary>
    /// The first entry is a fixed tip and the second the kind's hint, which is empty for kinds the
    /// switch does not list.
    /// </summary>
    internal static string[] Hud(ChaosKind kind) => new[] {
        "Benutzen : Hauptaktion",
        ShortHint(kind)
    };

    internal static string ShortHint(ChaosKind kind) => kind switch {
        ChaosKind.Donnerhammer => "Schlag mit Blitz und kurzer Betaeubung",
        ChaosKind.Korkenkanone => "Korken schiessen; spuerbarer Rueckstoss",
        ChaosKind.Kartoffel => "Starten, ablegen: lockt Geraeuschjaeger",
        ChaosKind.Polterkiste => "Nach Landung: ablegen, Kistenbeisser rufen",
        ChaosKind.Zauberhut => "Nach Landung: ablegen, Kaninchen rufen",
        ChaosKind.Spukkompass => "Nadel folgt Beute, Ausgang oder Gefahr",
        ChaosKind.Wichtelsack => "Nach Landung: ablegen, Schrottwichtel rufen",
        ChaosKind.Blitzknipse => "Blitz: nahe Gegner vor dir kurz betauben",
        ChaosKind.AlteMaske => "Nach Landung: ablegen, Maskenmann rufen",
        ChaosKind.Pupsgranate => "Ablegen: 3s Zuendung, Aufheben entschaerft",
        ChaosKind.Konfettikanone => "Konfettisalve: Gegner treffen, Waende schuetzen",
        ChaosKind.DiscoKugel => "Ablegen: laute Party. Aufheben stoppt den Beat",
        ChaosKind.Quietschei => "Nach Landung: ablegen, Entenwaechter rufen",
        ChaosKind.Aktenkoffer => "Nach Landung: ablegen, Zollwaechter rufen",
        ChaosKind.MiniFernseher => "Nach Landung: ablegen, Flimmerkasten rufen",
        _ => ""
    };

    internal static string Info(ChaosSpec spec) {
        // With German culture and the format 0.##, 1.5 becomes 1,5 and 2 becomes 2.
        static string Number(float value) => value
            .ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        var builder = new StringBuilder()
            .Append('\n').Append(spec.Name).Append("\n\n")
            .Append(Wrap(spec.Description)).Append("\n\n");
        // Price and cooldown always appear; the reach, damage and stun lines are written only when
        // positive.
        builder.Append("Grundpreis: ").Append(spec.Price).Append(" Credits\n");
        if (spec.Reach > 0) builder.Append("Reichweite: ").Append(Number(spec.Reach)).Append(" m\n");
        builder.Append("Pause zwischen Aktionen: ").Append(Number(spec.Cooldown)).Append(" s\n");
        if (spec.Damage > 0) builder.Append("Trefferstaerke: ").Append(spec.Damage).Append('\n');
        if (spec.Stun > 0) builder.Append("Kurze Betaeubung: ").Append(Number(spec.Stun)).Append(" s\n");
        return builder.Append("\nBedienung: Gegenstand halten und Hauptaktion benutzen.\n\n").ToString();
    }
    /// <summary>
    /// Greedy wrap at 58 characters. Words are split on spaces only, runs of spaces collapse, and a
    /// word longer than 58 stays whole on its own line. With 55 characters on a line, a 4-letter
    /// word needs 55+1+4 = 60 &gt; 58 and starts a new line.
    /// </summary>
    static string Wrap(string text) {
        var builder = new StringBuilder();
        int line = 0;
        foreach (string word in text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) {
            if (line > 0 && line + 1 + word.Length > 58) {
                builder.Append('\n');
                line = 0;
            }
            if (line > 0) { builder.Append(' '); line++; }
            builder.Append(word);
            line += word.Length;
        }
        return builder.ToString();
    }
}
