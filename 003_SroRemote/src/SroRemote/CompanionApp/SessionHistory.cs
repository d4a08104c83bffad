/*
 * Immutable records for periodic session stats and individual item drops.
 */
namespace SroRemote.CompanionApp;

public sealed record HistorySample(DateTimeOffset Time, long ExpGained, long Gold, int HpPots, int MpPots, int Level);

public sealed record DropRecord(DateTimeOffset Time, string Char, int ItemId, string Name, int Count, string Zone, bool InTown, bool Valuable);
