/*
 * Adds helpers to IMemoryReader for reading one pointer-sized value and for finding a loaded
 * module either by its name or by an address inside it.
 */
namespace SroRemote.Memory;

using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>One loaded module inside the game process.</summary>
public sealed record ModuleInfo(string Name, ulong Base, uint Size)
{
    /// <summary>
    /// The range is half-open: with Base 0x400000 and Size 0x1000, 0x400FFF is inside and 0x401000
    /// is not.
    /// </summary>
    public bool Contains(ulong address) => address >= Base && address < Base + Size;
}

public static class MemoryReaderExtensions
{
    /// <summary>Read a pointer-sized field as a ulong.</summary>
    public static bool TryReadPointer(this IMemoryReader r, ulong address, out ulong value)
    {
        byte[] buf = new byte[r.PointerSize];
        if (!r.TryRead(address, buf))
        {
            value = 0;
            return false;
        }
        // A 4-byte pointer is widened through ToUInt32, so the upper half of value is zero.
        value = r.PointerSize == 4 ? BitConverter.ToUInt32(buf) : BitConverter.ToUInt64(buf);
        return true;
    }

    /// <summary>
    /// Names are compared without regard to case, and the first match in GetModules order wins.
    /// </summary>
    public static ModuleInfo? FindModule(this IMemoryReader r, string name) =>
        r.GetModules().FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

    public static ModuleInfo? ModuleContaining(this IMemoryReader r, ulong address) =>
        r.GetModules().FirstOrDefault(m => m.Contains(address));
}
