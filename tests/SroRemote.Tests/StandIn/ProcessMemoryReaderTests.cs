using System.ComponentModel;
using SroRemote.Memory;
using Xunit;

namespace SroRemote.Tests.StandIn;

public class ProcessMemoryReaderTests
{
    // sro_client.exe at 0x400000: headers (R), code (RX), data (RW) holding a pointer to the heap.
    private static GameStandIn Client() => new GameStandIn()
        .Map(0x400000, 0x1000, GameStandIn.ReadOnly, "sro_client.exe")
        .Map(0x401000, 0x1000, GameStandIn.ExecuteRead, "sro_client.exe")
        .Map(0x402000, 0x1000, GameStandIn.ReadWrite, "sro_client.exe")
        .Map(0x10000000, 0x1000)
        .Map(0x20000000, 0x1000, GameStandIn.NoAccess)
        .U32(0x402010, 0x10000000)
        .U32(0x10000020, 4242)
        .Start();

    [Fact]
    public void OpensTheClientAsA32BitProcess()
    {
        using var game = Client();
        using var r = new ProcessMemoryReader(game.Pid);
        Assert.True(r.Is32BitProcess);
        Assert.Equal(4, r.PointerSize);
    }

    [Fact]
    public void ListsReadableRegionsAndModules()
    {
        using var game = Client();
        using var r = new ProcessMemoryReader(game.Pid);
        var regions = r.GetReadableRegions();
        Assert.Equal(new ulong[] { 0x400000, 0x401000, 0x402000 }, regions.Where(x => x.IsImage).Select(x => x.Base));
        Assert.Contains(regions, x => x.Base == 0x10000000 && !x.IsImage && x.Size == 0x1000);
        // The no-access page is walked past, not listed.
        Assert.DoesNotContain(regions, x => x.Base == 0x20000000);
        var exe = r.GetModules()[0];
        // The module size 0x3000 covers the three consecutive 0x1000 pages starting at 0x400000.
        Assert.Equal(("sro_client.exe", 0x400000UL, 0x3000U), (exe.Name, exe.Base, exe.Size));
    }

    [Fact]
    public void ReadsValuesAndPointers()
    {
        using var game = Client();
        using var r = new ProcessMemoryReader(game.Pid);
        // 0x402010 holds the heap page address 0x10000000, and 4242 sits at +0x20.
        Assert.True(r.TryReadPointer(0x402010, out var heap));
        var buf = new byte[4];
        Assert.True(r.TryRead(heap + 0x20, buf));
        Assert.Equal(4242, BitConverter.ToInt32(buf, 0));
    }

    [Fact]
    public void RefusesPartialAndOutOfRangeReads()
    {
        using var game = Client();
        using var r = new ProcessMemoryReader(game.Pid);
        // The first read would run 16 bytes past the heap page's end at 0x10001000, and the second
        // would run past the top of the 32-bit address space. Both fail as a whole instead of
        // returning part of the data.
        Assert.False(r.TryRead(0x10000FF0, new byte[32]));
        Assert.False(r.TryRead(0xFFFFFFF0, new byte[32]));
    }

    [Fact]
    public void FailsWithItsOwnMessageForAGonePid()
    {
        var game = Client();
        int pid = game.Pid;
        // Dispose waits for the process to exit, so opening its pid fails with Win32 error 87
        // (ERROR_INVALID_PARAMETER) and the reader's own message.
        game.Dispose();
        var e = Assert.Throws<Win32Exception>(() => new ProcessMemoryReader(pid));
        Assert.Equal(87, e.NativeErrorCode);
        Assert.StartsWith("oyun kapanmış", e.Message);
    }

    [Fact]
    public void ResolvesAConfiguredFieldThroughFieldReader()
    {
        using var game = Client();
        using var r = new ProcessMemoryReader(game.Pid);
        var cfg = OffsetConfig.Parse("""
            { "fields": { "gold": { "module": "sro_client.exe", "base": "0x2010", "offsets": ["0x20"], "type": "int32" } } }
            """);
        var gold = FieldReader.ReadAll(r, cfg).Single();
        // Base 0x2010 from module base 0x400000 is 0x402010; the pointer stored there, 0x10000000,
        // plus 0x20 gives the field address that holds 4242.
        Assert.Equal((FieldStatus.Ok, 0x10000020UL, (object)4242), (gold.Status, gold.Address!.Value, gold.Value));
    }
}
