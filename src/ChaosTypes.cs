namespace VideoChaos;

/// <summary>Catalog kinds; Impact code 1 is the hammer's thunder.</summary>
public enum ChaosKind
{
    Donnerhammer = 1,
    Korkenkanone,
    Kartoffel,
    Polterkiste,
    Zauberhut,
    Spukkompass,
    Wichtelsack,
    Blitzknipse,
    AlteMaske,
    Pupsgranate,
    Konfettikanone,
    DiscoKugel,
    Quietschei,
    Aktenkoffer,
    MiniFernseher
}

/// <summary>Creature kinds; the novel ones stand last and together.</summary>
public enum CreatureKind
{
    None,
    Kistenbeisser,
    Hoehlenkaninchen,
    Schrottwichtel,
    Maskenmann,
    Entenwaechter,
    Zollwaechter,
    Flimmerkasten
}

public enum CreaturePhase : byte
{
    Idle = 0,
    Hunting,
    Warning,
    Lunging,
    Recovering,
    Frozen,
    Fleeing = 6,
    Dead = 7
}

/// <summary>Wire kinds: Use and Sync go to the host, 128 and up come from it.</summary>
public enum ChaosMessage : byte
{
    Use = 1,
    Sync = 2,
    Reset = 128,
    Action,
    Projectile,
    Impact,
    Impulse,
    Creature,
    Hurt,
    Drop,
    Compass,
    Carry,
    Area
}

internal enum CarryStage
{
    Rejected,
    Pending,
    Forgotten
}
