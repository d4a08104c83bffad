/*
 * Saves a next-scan session to a binary file and loads it back. The file holds a magic number, the
 * process id, the value kind as an int and the hit count, then each hit's address, a 16-bit length
 * and the value bytes. Load reads the fields in exactly the order Save writes them.
 */
namespace SroRemote.Memory;

/// <summary>A next-scan session, kept in a file between commands.</summary>
public sealed class ScanSession
{
    private const uint Magic = 0x5352_4D31; // "SRM1"
    public int ProcessId { get; set; }
    public ValueKind Kind { get; set; }
    public List<ScanHit> Hits { get; set; } = new();

    public void Save(string path)
    {
        using var bw = new BinaryWriter(File.Create(path));
        bw.Write(Magic);
        bw.Write(ProcessId);
        bw.Write((int)Kind);
        bw.Write(Hits.Count);
        foreach (var h in Hits)
        {
            bw.Write(h.Address);
            // Load reads this length back to know how many value bytes follow the address.
            bw.Write((ushort)h.Value.Length);
            bw.Write(h.Value);
        }
    }

    public static ScanSession Load(string path)
    {
        using var br = new BinaryReader(File.OpenRead(path));
        // The magic is checked before anything else, so a file of another format is rejected
        // before any fields are parsed.
        if (br.ReadUInt32() != Magic) throw new InvalidDataException("Not a scan session file");
        var s = new ScanSession { ProcessId = br.ReadInt32(), Kind = (ValueKind)br.ReadInt32() };
        int n = br.ReadInt32();
        s.Hits = new List<ScanHit>(n);
        for (int i = 0; i < n; i++)
        {
            ulong addr = br.ReadUInt64();
            int len = br.ReadUInt16();
            s.Hits.Add(new ScanHit(addr, br.ReadBytes(len)));
        }
        return s;
    }
}
