/*
 * Walks through InventoryFinder's steps on one layout. Find locates a run of pointers to items
 * that start with the vtable, and AlignToVector trims the run to an owner's begin/end pair.
 * ResolveStructFields then finds that owner, and FindWord finds what points at it.
 */
using SroRemote.Memory;
using Xunit;

namespace SroRemote.Tests.Memory;

public class InventoryFinderTests
{
    [Fact]
    public void FindsAlignsAndRootsTheItemArray()
    {
        const uint vt = 0xABC000;
        var m = new FakeMemory();
        m.Region(0x30000, 0x400);
        // Filling the region with 0xEE keeps everything except the written words from reading as
        // null or as pointers.
        m.Write(0x30000, Enumerable.Repeat((byte)0xEE, 0x400).ToArray());
        foreach (var item in new ulong[] { 0x30300, 0x30310, 0x30320 }) m.U32(item, vt);
        // Two stray nulls before the vector, then 8 slots: item, 0, item, 0, item, 0, 0, 0.
        m.Write(0x300F8, new byte[40]);
        m.U32(0x30100, 0x30300); m.U32(0x30108, 0x30310); m.U32(0x30110, 0x30320);
        m.U32(0x30200, 0x30100); m.U32(0x30204, 0x30120);   // owner's {begin, end}
        m.U32(0x30280, 0x30200);                            // a root pointing at the owner

        var c = Assert.Single(InventoryFinder.Find(m, vt));
        Assert.Equal((0x300F8UL, 10, 3), (c.ArrayBegin, c.Count, c.NonNull));
        c = InventoryFinder.AlignToVector(m, c);
        Assert.Equal((0x30100UL, 8), (c.ArrayBegin, c.Count));
        Assert.Equal(new ulong[] { 0x30200 }, InventoryFinder.ResolveStructFields(m, c).StructFields);
        Assert.Equal(new ulong[] { 0x30280 }, InventoryFinder.FindWord(m, 0x30200));
    }
}
