/*
 * Round-trips a ScanSession through a temporary file and checks that Load rejects content that is
 * not a session.
 */
using SroRemote.Memory;
using Xunit;

namespace SroRemote.Tests.Memory;

public class ScanSessionTests
{
    [Fact]
    public void SavedSessionLoadsBackAndForeignFileIsRefused()
    {
        var path = Path.GetTempFileName();
        try
        {
            // An address above 32 bits and an empty value check that Save and Load neither
            // truncate nor drop them.
            new ScanSession { ProcessId = 42, Kind = ValueKind.Float, Hits = { new(0x1_0000_0010, new byte[] { 1, 2, 3, 4 }), new(0x20, new byte[0]) } }.Save(path);
            var s = ScanSession.Load(path);
            Assert.Equal((42, ValueKind.Float), (s.ProcessId, s.Kind));
            Assert.Equal(new ulong[] { 0x1_0000_0010, 0x20 }, s.Hits.Select(h => h.Address));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, s.Hits[0].Value);

            File.WriteAllText(path, "not a session at all");
            Assert.Throws<InvalidDataException>(() => ScanSession.Load(path));
        }
        finally { File.Delete(path); }
    }
}
