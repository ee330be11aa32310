/*
 * Holds a fixed table of item settings. Each ChaosSpec bundles a kind with its display name,
 * description and price, plus the numbers cooldown, windup, reach, damage and stun, and
 * ChaosCatalog.Ready lists fifteen of them. Get finds the entry for a kind by scanning that table,
 * so a kind without an entry yields null.
 */
namespace VideoChaos;

/// <summary>
/// Every field is readonly and set once in the constructor, so a spec cannot change after the table
/// is built.
/// </summary>
internal sealed class ChaosSpec
{
    /// <summary>
    /// Kind is the only field Get compares, so it acts as the key of the table.
    /// </summary>
    internal readonly ChaosKind Kind;
    internal readonly string Name;
    internal readonly string Description;
    internal readonly int Price;
    internal readonly int Damage;
    internal readonly float Cooldown;
    internal readonly float Windup;
    internal readonly float Reach;
    internal readonly float Stun;

    /// <summary>
    /// The arguments arrive in a different order than the fields are declared, with damage after
    /// reach. So in the Donnerhammer row, 60 is Price, 1.8f is Cooldown, 0.38f is Windup, 2.7f is
    /// Reach, 2 is Damage and 0.8f is Stun.
    /// </summary>
    internal ChaosSpec(ChaosKind kind, string name, string description, int price, float cooldown, float windup, float reach, int damage, float stun)
    {
        Kind = kind;
        Name = name;
        Description = description;
        Price = price;
        Cooldown = cooldown;
        Windup = windup;
        Reach = reach;
        Damage = damage;
        Stun = stun;
    }
}

internal static class ChaosCatalog
{
    /// <summary>
    /// The values are stored as written, with no range checks. Several placeable items share
    /// cooldown 6f, windup 1f and zero reach, damage and stun, and only Donnerhammer, Korkenkanone
    /// and Konfettikanone have a nonzero Damage.
    /// </summary>
    internal static readonly ChaosSpec[] Ready = new[]
    {
        new ChaosSpec(ChaosKind.Donnerhammer, "Donnerhammer", "Ein schwerer Schlag. Lauter als vernuenftig.", 60, 1.8f, 0.38f, 2.7f, 2, 0.8f),
        new ChaosSpec(ChaosKind.Korkenkanone, "Korkenkanone", "Magische Korken, echter Rueckstoss.", 40, 1.4f, 0.12f, 30f, 1, 0.55f),
        new ChaosSpec(ChaosKind.Kartoffel, "Schreiende Kartoffel", "Aktivieren, ablegen, Abstand halten. Lockt Geraeuschjaeger an.", 12, 10f, 1.2f, 20f, 0, 0f),
        new ChaosSpec(ChaosKind.Polterkiste, "Polterkiste", "Oeffnen legt die Kiste ab. Daraus erwacht ein Kistenbeisser. Wird verbraucht.", 18, 6f, 1f, 0f, 0, 0f),
        new ChaosSpec(ChaosKind.Zauberhut, "Zauberhut", "Nach der Landung aktivieren: ablegen, Hoehlenkaninchen rufen. Wird verbraucht.", 22, 6f, 1f, 0f, 0, 0f),
        new ChaosSpec(ChaosKind.Spukkompass, "Spukkompass", "Sucht Beute oder einen Ausgang. Bei nahen Monstern wird die Nadel rot. Zeigt Richtung, keinen sicheren Weg.", 25, 2.5f, 0.2f, 60f, 0, 0f),
        new ChaosSpec(ChaosKind.Wichtelsack, "Wichtelsack", "Nach der Landung ablegen: Ein Schrottwichtel klaut losen Scrap ausserhalb des Schiffs. Bei einem Treffer laesst er ihn fallen. Wird verbraucht.", 20, 6f, 1f, 0f, 0, 0f),
        new ChaosSpec(ChaosKind.Blitzknipse, "Blitzknipse", "Ein kurzer Blitz betaeubt bis zu vier nahe Gegner vor dir. Funktioniert nur bei Gegnern, die sich betaeuben lassen.", 35, 8f, 0.18f, 7f, 0, 1.1f),
        new ChaosSpec(ChaosKind.AlteMaske, "Alte Maske", "Nach der Landung ablegen: Ruft den Maskenmann. Er bleibt stehen, solange ihn jemand ansieht. Wird verbraucht.", 25, 6f, 1f, 0f, 0, 0f),
        new ChaosSpec(ChaosKind.Pupsgranate, "Pupsgranate", "Nach Landung aktivieren: ablegen, 3 Sekunden Abstand gewinnen. 5 Sekunden Stinkwolke stoeren die Sicht und locken Geraeuschjaeger. Aufheben entschaerft. Wird verbraucht, kein Giftschaden.", 15, 8f, 0.15f, 3.2f, 0, 0f),
        new ChaosSpec(ChaosKind.Konfettikanone, "Konfettikanone", "Eine laute Konfettisalve trifft bis zu drei Gegner im engen Kegel. Eine Trefferstaerke, kurze Betaeubung. Waende schuetzen; keine Spielertreffer.", 45, 2f, 0.16f, 8f, 1, 0.4f),
        new ChaosSpec(ChaosKind.DiscoKugel, "Verfluchte Discokugel", "Nach Landung aktivieren: ablegen. 8 Sekunden Beat und langsam wanderndes Farblicht. Lockt Geraeuschjaeger an, statt vor Monstern zu schuetzen. Aufheben beendet die Party. Wiederverwendbar.", 30, 12f, 0.15f, 25f, 0, 0f),
        new ChaosSpec(ChaosKind.Quietschei, "Verfluchtes Quietschei", "Nach Landung aktivieren und ablegen: Ruft den Entenwaechter. Er verfolgt Laerm, warnt mit Quaken und greift nahe sichtbare Crew an. Ruhe beruhigt ihn. Wird verbraucht.", 20, 6f, 1f, 0f, 0, 0f),
        new ChaosSpec(ChaosKind.Aktenkoffer, "Verfluchter Aktenkoffer", "Nach Landung ablegen: Ruft den Zollwaechter. Er jagt sichtbare Scrap-Traeger. Lose Beute lenkt ihn zum Pruefen ab; leere Haende interessieren ihn nicht. Wird verbraucht.", 25, 6f, 1f, 0f, 0, 0f),
        new ChaosSpec(ChaosKind.MiniFernseher, "Flimmerfernseher", "Nach Landung ablegen: Ruft den Flimmerkasten. Ein echter getragener Taschenlampenstrahl treibt ihn zurueck. Im Dunkeln verfolgt er sichtbare Crew. Wird verbraucht.", 25, 6f, 1f, 0f, 0, 0f)
    };

    /// <summary>
    /// Scans in table order, and the first entry whose Kind matches wins, so a duplicated kind
    /// would hide later rows. A kind with no row returns null, which callers must check before
    /// reading fields.
    /// </summary>
    internal static ChaosSpec Get(ChaosKind kind)
    {
        foreach (ChaosSpec spec in Ready) { if (spec.Kind == kind) { return spec; } }
        return null;
    }
}
