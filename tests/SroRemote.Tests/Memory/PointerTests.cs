/*
 * Checks pointer scanning and path finding on one small game image. PointerScanner lists words
 * that point at most 0x100 below a target, PointerPathFinder chains them back to the module, and
 * Validate rereads each path.
 */
using SroRemote.Memory;
using Xunit;

namespace SroRemote.Tests.Memory;

public class PointerTests
{
    // game.exe+0x200 -> 0x500F8, [+8] -> 0x50800, +0x10 = target; game.exe+0x300 -> 0x50808, +8 = target.
    private static FakeMemory Game()
    {
        var m = new FakeMemory();
        m.Module("game.exe", 0x400000, 0x1000);
        m.Region(0x50000, 0x1000);
        m.U32(0x400200, 0x500F8);
        m.U32(0x50100, 0x50800);
        m.U32(0x400300, 0x50808);
        return m;
    }

    [Fact]
    public void FindPointersToListsStaticHoldersFirst()
    {
        // 0x400200 holds 0x500F8, which is 0x718 below the target and outside the 0x100 window, so
        // it is not a direct hit.
        var hits = PointerScanner.FindPointersTo(Game(), 0x50810, 0x100);
        Assert.Equal(new[] { (0x400300UL, 8L, "game.exe", (ulong?)0x300), (0x50100UL, 0x10L, null, null) },
            hits.Select(h => (h.Address, h.Offset, h.Module, h.ModuleOffset)));
        Assert.Single(PointerScanner.FindPointersTo(Game(), 0x50810, 0x100, staticOnly: true));
    }

    [Fact]
    public void PathsAreFoundThenValidatedAgainstTheTarget()
    {
        var m = Game();
        var paths = PointerPathFinder.Find(m, 0x50810, 0x100, 3, "GAME.EXE");
        Assert.Equal(new[] { "game.exe+0x300 [8]", "game.exe+0x200 [8,16]" },
            paths.Select(p => $"{p.Module}+0x{p.ModuleOffset:X} [{string.Join(",", p.Offsets)}]"));
        Assert.Equal(2, PointerPathFinder.Validate(m, paths, 0x50810).Count);
        // Repointing 0x400300 makes its path end at 0x50008 instead of the target, so only the
        // +0x200 path survives.
        m.U32(0x400300, 0x50000);
        Assert.Equal(0x200UL, Assert.Single(PointerPathFinder.Validate(m, paths, 0x50810)).ModuleOffset);
    }
}
