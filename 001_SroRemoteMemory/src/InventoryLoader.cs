/*
 * Holds the inventory description as settable, mostly string-typed members, plus the records a
 * read produces; ToSpec turns the textual base and offsets into numbers for an AddressSpec.
 */
namespace SroRemote.Memory;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Describes where the inventory lives and how its slots are laid out.
/// </summary>
public sealed class InventoryDef
{
    public string Module { get; set; }
    public string? Base { get; set; }
    /// <summary>
    /// Offsets starts as an empty list, so ToSpec can select over it without a null check unless a
    /// caller assigns null.
    /// </summary>
    public List<string> Offsets { get; set; } = new();
    public string ItemVtable { get; set; }
    public Dictionary<string, string> Magic { get; set; }
    public int MaxSlots { get; set; } = 256;
    public int PacketSlotBase { get; set; } = 13;
    public Dictionary<string, SlotFieldDef> SlotFields { get; set; } = new();
    public bool Verified { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// A null Base stays null instead of being parsed, while each Offsets entry is parsed in order
    /// by ValueCodec.ParseNumber; an empty Offsets list yields an empty list.
    /// </summary>
    public AddressSpec ToSpec() => new(Module,
        Base is null ? null : (ulong)ValueCodec.ParseNumber(Base),
        Offsets.Select(ValueCodec.ParseNumber).ToList());
}

/// <summary>One leaf inside an inventory slot.</summary>
public sealed class SlotFieldDef
{
    public string Offset { get; set; } = "0x0";
    public string Type { get; set; } = "uint32";
    public int Length { get; set; } = 0;       // only for type=="string"
    public bool Verified { get; set; }
    public string? Note { get; set; }
}

public sealed record InventorySlot(
    int Index,
    ulong ItemObject,            // 0 if empty
    IReadOnlyDictionary<string, object?> Fields);

public sealed record InventoryReading(
    bool Ok,
    string? Error,
    ulong? VectorAddress,
    IReadOnlyList<InventorySlot> Slots);
