/*
 * Tests ChatReader against a FakeMemory laid out with chat tabs. Tab builds one circular list per
 * tab, FindTabs must locate the tab array, StillValid rechecks the tabs it found, and ReadLines
 * reads both lists and merges their lines. MergeTabs is also checked on its own with plain lists.
 */
using SroRemote.Memory;
using Xunit;

namespace SroRemote.Tests.Memory;

public class ChatReaderTests
{
    private static readonly ChatDef Def = new() { ListVtable = 0xABCD00, ListHead = 0x8, ListSize = 0xC, TabCount = 2, TabSpacing = 0x40 };

    /// <summary>One tab: vtable, head -> sentinel, size, then nodes (next, wstring at 0xC, index at 0x24, color at 0x28).</summary>
    private static void Tab(FakeMemory m, ulong tab, ulong head, params (ulong At, uint Index, string Text)[] nodes)
    {
        m.U32(tab, (uint)Def.ListVtable);
        m.U32(tab + 8, (uint)head);
        m.I32(tab + 0xC, nodes.Length);
        // The sentinel's first word points at the first node, and the last node links back to the
        // sentinel, closing the ring; nodes must not be empty.
        m.U32(head, (uint)nodes[0].At);
        for (int i = 0; i < nodes.Length; i++)
        {
            var n = nodes[i];
            m.U32(n.At, (uint)(i + 1 < nodes.Length ? nodes[i + 1].At : head));
            m.WString(n.At + 0xC, n.Text, n.At + 0x80);
            m.U32(n.At + 0x24, n.Index);
            m.U32(n.At + 0x28, 0xFFFFFFFF);
        }
    }

    [Fact]
    public void FindsTabsReadsAndMergesTheirLines()
    {
        var m = new FakeMemory();
        m.Region(0x20000, 0x1000);
        Tab(m, 0x20000, 0x20300, (0x20400, 1, "hi"), (0x20500, 2, "yo"));
        Tab(m, 0x20040, 0x20600, (0x20700, 2, "yo"), (0x20800, 3, "a line kept on the heap"));
        m.U32(0x201FC, 0x20000);            // the word before the tab array points at a tab
        m.U32(0x20200, 0x20000); m.U32(0x20204, 0x20040);
        // A third list and an earlier array of two lists without that word are passed over.
        m.U32(0x20080, (uint)Def.ListVtable); m.U32(0x20100, 0x20040); m.U32(0x20104, 0x20080);

        var tabs = ChatReader.FindTabs(m, Def);
        Assert.Equal(new ulong[] { 0x20000, 0x20040 }, tabs);
        Assert.True(ChatReader.StillValid(m, Def, tabs!));
        var lines = ChatReader.ReadLines(m, Def, tabs!);
        // "yo" is in both tabs but is read once. The 23-character line sits at node+0x80 because
        // WString puts 8 or more characters on the heap.
        Assert.Equal(new[] { "hi", "yo", "a line kept on the heap" }, lines.Select(l => l.Text));
        Assert.Equal((2u, 0xFFFFFFFFu), (lines[1].Index, lines[1].Color));

        // Clearing the second tab's vtable word makes the tabs found earlier invalid.
        m.U32(0x20040, 0);
        Assert.False(ChatReader.StillValid(m, Def, tabs!));
    }

    [Fact]
    public void MergeTabsInsertsNewLinesAfterTheLastMatch()
    {
        static List<ChatLine> L(params string[] t) => t.Select(x => new ChatLine(0, 0, x)).ToList();
        // A precedes every shared line, so it goes first; X stays between B and C; D follows C,
        // its last match.
        var merged = ChatReader.MergeTabs(new[] { L("B", "X", "C"), L("A", "B", "C", "D") });
        Assert.Equal(new[] { "A", "B", "X", "C", "D" }, merged.Select(l => l.Text));
    }
}
