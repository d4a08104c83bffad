/*
 * Fakes process memory for the tests. Region and Module add zeroed byte arrays at given addresses,
 * and the U32, I32, F32 and WString helpers write into them through Write. TryRead,
 * GetReadableRegions and GetModules serve the same arrays back through IMemoryReader.
 */
using SroRemote.Memory;

namespace SroRemote.Tests.Memory;

/// <summary>An in-memory IMemoryReader: regions of bytes at addresses, and modules over them.</summary>
public sealed class FakeMemory : IMemoryReader
{
    private readonly List<(ulong Base, byte[] Bytes, bool Image)> _regions = new();
    private readonly List<ModuleInfo> _modules = new();
    public int PointerSize { get; init; } = 4;

    public byte[] Region(ulong at, int size, bool image = false)
    {
        var b = new byte[size];
        _regions.Add((at, b, image));
        return b;
    }

    public void Module(string name, ulong at, int size) { Region(at, size, image: true); _modules.Add(new(name, at, (uint)size)); }

    public void Write(ulong at, byte[] data)
    {
        // Writing to unmapped memory throws instead of returning false, so a mistake in a test
        // layout fails at once.
        var (b, off) = Find(at, data.Length) ?? throw new ArgumentException($"0x{at:X} not mapped");
        Array.Copy(data, 0, b, off, data.Length);
    }
    public void U32(ulong at, uint v) => Write(at, BitConverter.GetBytes(v));
    public void I32(ulong at, int v) => Write(at, BitConverter.GetBytes(v));
    public void F32(ulong at, float v) => Write(at, BitConverter.GetBytes(v));

    /// <summary>A 32-bit MSVC std::wstring header at <paramref name="at"/>; text of 8+ chars goes to <paramref name="heap"/>.</summary>
    public void WString(ulong at, string s, ulong heap = 0)
    {
        var text = System.Text.Encoding.Unicode.GetBytes(s);
        // Up to 7 characters fit the 16-byte inline buffer, with capacity 7. Longer text goes to
        // heap, which must be mapped, with a pointer at 0 and capacity length | 15; for example,
        // 12 characters give 15.
        if (s.Length < 8) { Write(at, text); U32(at + 20, 7); }
        else { Write(heap, text); U32(at, (uint)heap); U32(at + 20, (uint)s.Length | 15); }
        U32(at + 16, (uint)s.Length);
    }

    private (byte[], int)? Find(ulong at, int len)
    {
        // A span must lie wholly inside one region: spans that cross two adjacent regions are not
        // found, and the first matching region wins.
        foreach (var (b, bytes, _) in _regions)
            if (at >= b && at + (ulong)len <= b + (ulong)bytes.Length) return (bytes, (int)(at - b));
        return null;
    }

    public bool TryRead(ulong address, byte[] buffer)
    {
        if (Find(address, buffer.Length) is not var (b, off)) return false;
        Array.Copy(b, off, buffer, 0, buffer.Length);
        return true;
    }

    public IReadOnlyList<MemoryRegion> GetReadableRegions() =>
        _regions.Select(r => new MemoryRegion(r.Base, (ulong)r.Bytes.Length, 0x04, r.Image)).ToList();

    public IReadOnlyList<ModuleInfo> GetModules() => _modules;
}
