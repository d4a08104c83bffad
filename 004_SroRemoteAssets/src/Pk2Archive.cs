using System.Buffers.Binary;
using System.Text;
using SroRemote.Security;

namespace SroRemote.Assets;

/// <summary>A client pack file (Media.pk2): a 256-byte header, then directory blocks of 20
/// entries of 128 bytes, each block enciphered with the pack's Blowfish key.</summary>
public sealed class Pk2Archive : IDisposable
{
    public const int HeaderSize = 256, EntrySize = 128, EntriesPerBlock = 20, BlockSize = EntrySize * EntriesPerBlock;
    public const string Magic = "JoyMax File Manager!";

    private readonly FileStream _fs;
    private readonly Pk2Cipher _cipher;

    public Pk2Archive(string path, bool readOnly, string key)
    {
        _cipher = new Pk2Cipher(key);
        _fs = new FileStream(path, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite);
        var head = new byte[HeaderSize];
        if (_fs.Read(head, 0, HeaderSize) != HeaderSize || Encoding.ASCII.GetString(head, 0, Magic.Length) != Magic)
        {
            _fs.Dispose();
            throw new InvalidDataException("not a pk2 pack file");
        }
    }

    /// <summary>A file's bytes by its backslash path (either slash, any case), or null when the
    /// pack has no such file.</summary>
    public byte[]? TryReadFile(string path)
    {
        var parts = path.Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        lock (_fs)
        {
            long block = HeaderSize;
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                var e = Find(block, parts[i], last ? 2 : 1);
                if (e == null) return null;
                if (!last) { block = e.Value.Pos; continue; }
                if (e.Value.Pos < 0 || e.Value.Pos + e.Value.Size > _fs.Length) throw new InvalidDataException("pk2 entry out of range: " + path);
                var data = new byte[e.Value.Size];
                _fs.Position = e.Value.Pos;
                ReadAll(data);
                return data;
            }
            return null;
        }
    }

    /// <summary>An entry of one type (1 folder, 2 file) by name in a folder's chain of blocks.</summary>
    private (long Pos, uint Size)? Find(long block, string name, int type)
    {
        // The visited set stops a broken chain that points back into itself.
        var seen = new HashSet<long>();
        var buf = new byte[BlockSize];
        while (block > 0 && seen.Add(block))
        {
            if (block + BlockSize > _fs.Length) throw new InvalidDataException("pk2 block out of range");
            _fs.Position = block;
            ReadAll(buf);
            _cipher.Decrypt(buf, 0, BlockSize);
            for (int i = 0; i < EntriesPerBlock; i++)
            {
                var e = buf.AsSpan(i * EntrySize, EntrySize);
                if (e[0] != type) continue;
                int len = e.Slice(1, 81).IndexOf((byte)0);
                string n = Encoding.ASCII.GetString(buf, i * EntrySize + 1, len < 0 ? 81 : len);
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                    return (BinaryPrimitives.ReadInt64LittleEndian(e[106..]), BinaryPrimitives.ReadUInt32LittleEndian(e[114..]));
            }
            // The last entry of a block holds where the folder's next block starts (0: none).
            block = BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan((EntriesPerBlock - 1) * EntrySize + 118));
        }
        return null;
    }

    private void ReadAll(byte[] b)
    {
        for (int n = 0; n < b.Length;)
        {
            int r = _fs.Read(b, n, b.Length - n);
            if (r <= 0) throw new InvalidDataException("pk2 truncated");
            n += r;
        }
    }

    public void Dispose() => _fs.Dispose();
}
