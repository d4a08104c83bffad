/*
 * Exercises MemoryScanner on FakeMemory. FirstScan finds aligned matches of an encoded value, and
 * NextScan narrows a hit list by comparing each address's current value with the value saved in
 * the hit.
 */
using SroRemote.Memory;
using Xunit;

namespace SroRemote.Tests.Memory;

public class ScannerTests
{
    [Fact]
    public void FirstScanThenNextScanNarrowsByEveryMode()
    {
        var m = new FakeMemory();
        m.Region(0x10000, 0x100);
        m.I32(0x10010, 500); m.I32(0x10020, 500); m.I32(0x10030, 500); m.I32(0x10041, 500);
        var hits = MemoryScanner.FirstScan(m, ValueKind.Int32, ValueCodec.Encode(ValueKind.Int32, "500"));
        // 4-byte alignment skips the unaligned copy.
        Assert.Equal(new ulong[] { 0x10010, 0x10020, 0x10030 }, hits.Select(h => h.Address));

        // After these writes 0x10010 has risen, 0x10020 has fallen and 0x10030 still holds 500.
        // Each NextScan below filters the same three first-scan hits.
        m.I32(0x10010, 600); m.I32(0x10020, 400);
        Assert.Single(MemoryScanner.NextScan(m, hits, ValueKind.Int32, NextScanMode.Increased, null), h => h.Address == 0x10010);
        Assert.Single(MemoryScanner.NextScan(m, hits, ValueKind.Int32, NextScanMode.Decreased, null), h => h.Address == 0x10020);
        Assert.Single(MemoryScanner.NextScan(m, hits, ValueKind.Int32, NextScanMode.Unchanged, null), h => h.Address == 0x10030);
        Assert.Equal(2, MemoryScanner.NextScan(m, hits, ValueKind.Int32, NextScanMode.Changed, null).Count);
        var eq = MemoryScanner.NextScan(m, hits, ValueKind.Int32, NextScanMode.Equal, ValueCodec.Encode(ValueKind.Int32, "400"));
        Assert.Equal(0x10020UL, Assert.Single(eq).Address);
        // The surviving hit carries the newly read value, 400, rather than the first scan's 500.
        Assert.Equal(400, BitConverter.ToInt32(eq[0].Value, 0));
    }

    [Fact]
    public void FloatsMatchWithinToleranceAndStringsByBytes()
    {
        var m = new FakeMemory();
        m.Region(0x20000, 0x40);
        m.F32(0x20000, 12.4f); m.F32(0x20008, 13.0f);
        m.Write(0x20013, System.Text.Encoding.ASCII.GetBytes("Hero"));
        // 12.4 is 0.1 from 12.5, inside the 0.2 tolerance, while 13.0 is 0.5 away. Without a
        // tolerance neither value matches.
        var f = MemoryScanner.FirstScan(m, ValueKind.Float, ValueCodec.Encode(ValueKind.Float, "12.5"), tol: 0.2);
        Assert.Equal(0x20000UL, Assert.Single(f).Address);
        Assert.Empty(MemoryScanner.FirstScan(m, ValueKind.Float, ValueCodec.Encode(ValueKind.Float, "12.5")));
        // ASCII aligns to 1 byte, so the match at the odd address 0x20013 is found.
        var s = MemoryScanner.FirstScan(m, ValueKind.Ascii, ValueCodec.Encode(ValueKind.Ascii, "Hero"));
        Assert.Equal(0x20013UL, Assert.Single(s).Address);
    }
}
