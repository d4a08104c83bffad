/*
 * Builds a pack file for tests. Write sorts the backslash-separated paths into a tree of Node
 * folders, writes a header holding only the magic line, and then Folder lays out each folder depth
 * first. Each folder reserves its blocks, appends its files' bytes, recurses into its subfolders
 * and only then fills and enciphers its blocks, so every entry holds a position that is already
 * known. Rows, Row and Ddj build file contents, and TempDir gives a fresh folder to write into.
 */
using System.Text;
using SroRemote.Assets;
using SroRemote.Security;

namespace SroRemote.Tests.Assets;

/// <summary>Writes a small pack file in the format Pk2Archive reads: header, then each folder's
/// blocks of 20 entries (19 used, the 20th carrying the next block), enciphered with the key.</summary>
public static class PackFile
{
    public const string Key = "169841";
    public const string Text = "server_dep\\silkroad\\textdata\\";

    private sealed class Node
    {
        /// <summary>
        /// Names compare ignoring case, so paths that differ only in case share a folder, and a
        /// later file replaces an earlier one of the same name.
        /// </summary>
        public readonly SortedDictionary<string, Node> Dirs = new(StringComparer.OrdinalIgnoreCase);
        public readonly SortedDictionary<string, byte[]> Files = new(StringComparer.OrdinalIgnoreCase);
    }

    public static void Write(string path, IDictionary<string, byte[]> files, string key = Key)
    {
        var root = new Node();
        foreach (var f in files)
        {
            var parts = f.Key.Split('\\');
            var n = root;
            foreach (var d in parts.Take(parts.Length - 1))
                n = n.Dirs.TryGetValue(d, out var c) ? c : n.Dirs[d] = new Node();
            n.Files[parts[^1]] = f.Value;
        }
        var ms = new MemoryStream();
        var head = new byte[Pk2Archive.HeaderSize];
        Encoding.ASCII.GetBytes(Pk2Archive.Magic + "\n").CopyTo(head, 0);
        ms.Write(head, 0, head.Length);
        Folder(ms, root, 0, new Pk2Cipher(key));
        File.WriteAllBytes(path, ms.ToArray());
    }

    /// <summary>A UTF-8 text file of tab-separated rows.</summary>
    public static byte[] Rows(params string[][] rows) =>
        Encoding.UTF8.GetBytes(string.Join("\r\n", rows.Select(r => string.Join("\t", r))) + "\r\n");

    /// <summary>A row of n cells ("0"), with the given cells set.</summary>
    public static string[] Row(int n, params (int At, string V)[] set)
    {
        var r = Enumerable.Repeat("0", n).ToArray();
        foreach (var (at, v) in set) r[at] = v;
        return r;
    }

    private static long Folder(MemoryStream ms, Node node, long parent, Pk2Cipher cipher)
    {
        long pos = ms.Length;
        var entries = new List<(string Name, byte Type, long Pos, int Size)> { (".", 1, pos, 0) };
        // The root is called with parent 0, where the header sits, so only the root lacks a ".."
        // entry.
        if (parent != 0) entries.Add(("..", 1, parent, 0));
        // This is the ceiling of all entries over 19 per block, with at least one block: ".", ".."
        // and 30 files give (32 + 18) / 19 = 2 blocks.
        int blocks = Math.Max(1, (entries.Count + node.Dirs.Count + node.Files.Count + 18) / 19);
        // Reserving the blocks first puts ms.Length past them, so file bytes and subfolders are
        // appended after this folder's blocks.
        ms.SetLength(pos + (long)blocks * Pk2Archive.BlockSize);
        foreach (var f in node.Files)
        {
            long at = ms.Length;
            ms.Position = at; ms.Write(f.Value, 0, f.Value.Length);
            entries.Add((f.Key, 2, at, f.Value.Length));
        }
        foreach (var d in node.Dirs) entries.Add((d.Key, 1, Folder(ms, d.Value, pos, cipher), 0));

        for (int b = 0; b < blocks; b++)
        {
            var buf = new byte[Pk2Archive.BlockSize];
            for (int i = 0; i < 19 && b * 19 + i < entries.Count; i++)
            {
                var e = entries[b * 19 + i];
                // Each entry holds the type (1 for a folder, 2 for a file) at 0, the ASCII name
                // from 1, a 64-bit position at 106 and a 32-bit size at 114; unused slots stay
                // zero.
                int o = i * Pk2Archive.EntrySize;
                buf[o] = e.Type;
                Encoding.ASCII.GetBytes(e.Name).CopyTo(buf, o + 1);
                BitConverter.GetBytes(e.Pos).CopyTo(buf, o + 106);
                BitConverter.GetBytes((uint)e.Size).CopyTo(buf, o + 114);
            }
            if (b + 1 < blocks) BitConverter.GetBytes(pos + (b + 1L) * Pk2Archive.BlockSize).CopyTo(buf, 19 * Pk2Archive.EntrySize + 118);
            // Only the blocks are enciphered; file bytes and the header are written plain.
            cipher.Encrypt(buf, 0, buf.Length);
            ms.Position = pos + (long)b * Pk2Archive.BlockSize;
            ms.Write(buf, 0, buf.Length);
        }
        return pos;
    }

    /// <summary>A .ddj texture: the 20-byte 'J' prefix, a DDS header, then the data.</summary>
    public static byte[] Ddj(int w, int h, string? fourCc, byte[] data, int bits = 0, uint r = 0, uint g = 0, uint b = 0, uint a = 0)
    {
        var x = new byte[20 + 128 + data.Length];
        x[0] = (byte)'J';
        Encoding.ASCII.GetBytes("DDS ").CopyTo(x, 20);
        void U32(int at, uint v) => BitConverter.GetBytes(v).CopyTo(x, 20 + at);
        // Offsets after the 20-byte prefix count from "DDS ": header size 124, height, width and
        // pixel-format size 32. Flags 4 mark a FourCC; otherwise 0x40 (RGB) or 0x41 (RGB with
        // alpha) is set, along with the bit count and masks. Data starts at 148 = 20 + 4 + 124.
        U32(4, 124); U32(12, (uint)h); U32(16, (uint)w); U32(76, 32);
        if (fourCc != null) { U32(80, 4); Encoding.ASCII.GetBytes(fourCc).CopyTo(x, 20 + 84); }
        else { U32(80, a != 0 ? 0x41u : 0x40u); U32(88, (uint)bits); U32(92, r); U32(96, g); U32(100, b); U32(104, a); }
        data.CopyTo(x, 148);
        return x;
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "sro-assets-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
