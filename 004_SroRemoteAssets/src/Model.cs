namespace SroRemote.Assets;

/// <summary>Min/max roll range of a weapon attack or defense stat.</summary>
public sealed record StatRange(double Min, double Max);

/// <summary>
/// One equippable item's base-stat row: identified by <see cref="Id"/>
/// (the in-game ref id), codename (<see cref="CodeName"/>), and display
/// <see cref="Name"/>, together with its type ids, <see cref="Kind"/>,
/// degree, reinforcement target and optional stat ranges.
/// </summary>
public sealed record ItemInfo(
    int Id,
    string CodeName,
    string Name,
    string? IconPath,
    int TypeId2,
    int TypeId3,
    int TypeId4,
    int ItemClass,
    ItemKind Kind,
    int Degree,
    ReinforceTarget Target)
{
    public int ReqLevel { get; init; }
    /// <summary>
    /// Defaults to 2, not 0, for rows that don't set it.
    /// </summary>
    public int ReqGender { get; init; } = 2;
    /// <summary>
    /// Defaults to 1 rather than 0, so a row with no stack size still counts as one per stack.
    /// </summary>
    public int MaxStack { get; init; } = 1;
    public long SellPrice { get; init; }
    public int DurMax { get; init; }
    public bool TwoHanded { get; init; }
    public int Range { get; init; }
    /// <summary>
    /// Attack is itself a range, so each end has its own roll range: with PhyAtkMin (10, 12) and
    /// PhyAtkMax (15, 18), the low end rolls within 10–12 and the high end within 15–18.
    /// </summary>
    public StatRange? PhyAtkMin { get; init; }
    public StatRange? PhyAtkMax { get; init; }
    public StatRange? MagAtkMin { get; init; }
    public StatRange? MagAtkMax { get; init; }
    public StatRange? HitRate { get; init; }
    public StatRange? Critical { get; init; }
    /// <summary>
    /// A null range means the row has no such stat, which is not the same as a (0, 0) range, so
    /// check for null before reading Min or Max.
    /// </summary>
    public StatRange? PhyDef { get; init; }
    public StatRange? MagDef { get; init; }
    public StatRange? Parry { get; init; }
    public StatRange? BlockRatio { get; init; }
    public StatRange? PhyAbsorb { get; init; }
    public StatRange? MagAbsorb { get; init; }

    /// <summary>
    /// The elemental seal of a rare item, read from the glyph just before its
    /// <c>_RARE</c> suffix: <c>A</c> (Star), <c>B</c> (Moon) or <c>C</c> (Sun).
    /// Null for items without such a glyph.
    /// </summary>
    public string? Seal => CodeName.EndsWith("_RARE", StringComparison.OrdinalIgnoreCase) && CodeName.Length > 7
        ? (CodeName[^6] is 'A' or 'a' ? "Star" : CodeName[^6] is 'B' or 'b' ? "Moon" : CodeName[^6] is 'C' or 'c' ? "Sun" : null)
        : null;

    /// <summary>The paper-doll slot this item equips to (see <see cref="ItemCatalog.EquipSlotFor"/>).</summary>
    public int EquipSlot => ItemCatalog.EquipSlotFor(TypeId2, TypeId3, TypeId4);

    /// <summary>
    /// A short human-readable type name, or null when the type ids aren't in
    /// the name table.
    /// </summary>
    public string? TypeName => ItemCatalog.TypeNameFor(TypeId2, TypeId3, TypeId4);
}
