using System.Collections.Generic;

namespace SroRemote.Memory;

/// <summary>Read-only view of a running game process's memory.</summary>
public interface IMemoryReader
{
    /// <summary>4 for 32-bit games, 8 for 64-bit games.</summary>
    int PointerSize { get; }

    /// <summary>
    /// Callers size the buffer to the bytes wanted and treat false as an unreadable address.
    /// </summary>
    bool TryRead(ulong address, byte[] buffer);

    IReadOnlyList<MemoryRegion> GetReadableRegions();

    IReadOnlyList<ModuleInfo> GetModules();
}
