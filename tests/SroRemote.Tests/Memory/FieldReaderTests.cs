/*
 * Checks that FieldReader.ReadAll returns one result per configured field. It resolves
 * module-relative bases and offset chains in FakeMemory and reports each kind of failure with its
 * status and message.
 */
using SroRemote.Memory;
using Xunit;

namespace SroRemote.Tests.Memory;

public class FieldReaderTests
{
    [Fact]
    public void ReadAllReportsEveryConfiguredField()
    {
        var m = new FakeMemory();
        m.Module("sro_client.exe", 0x400000, 0x1000);
        m.Region(0x10000, 0x100);
        // Module base 0x400000 plus base 0x100 holds the heap pointer. Adding offset 0x10 gives
        // 0x10010 for "hp", and adding 0x20 gives the string at 0x10020 for "name".
        m.U32(0x400100, 0x10000);
        m.I32(0x10010, 1234);
        m.WString(0x10020, "Hero");
        var cfg = OffsetConfig.Parse("""
            {
              // comments and trailing commas are allowed
              "process": "sro_client",
              "fields": {
                "hp":    { "module": "sro_client.exe", "base": "0x100", "offsets": ["0x10"], "type": "int32", "verified": true },
                "name":  { "module": "sro_client.exe", "base": "0x100", "offsets": ["0x20"], "type": "wstring" },
                "todo":  { "type": "u32" },
                "gone":  { "base": "0x900000" },
                "nul":   { "module": "sro_client.exe", "base": "0x104", "offsets": ["0x8", "0x4"] },
                "nomod": { "module": "other.dll", "base": "0x0" },
              },
            }
            """);
        Assert.Equal("sro_client", cfg.Process);
        var r = FieldReader.ReadAll(m, cfg).ToDictionary(x => x.Name);

        Assert.Equal((FieldStatus.Ok, 0x10010UL, (object)1234, true), (r["hp"].Status, r["hp"].Address!.Value, r["hp"].Value!, r["hp"].Verified));
        Assert.Equal("Hero", r["name"].Value);
        Assert.Equal(FieldStatus.NotConfigured, r["todo"].Status);
        // Without a module the base is an absolute address, and it is reported even though nothing
        // is mapped there.
        Assert.Equal((FieldStatus.ReadFailed, 0x900000UL), (r["gone"].Status, r["gone"].Address!.Value));
        // 0x400104 holds zero, so the first dereference of "nul" fails.
        Assert.Equal((FieldStatus.ReadFailed, "null pointer at level 0"), (r["nul"].Status, r["nul"].Error));
        Assert.Equal((FieldStatus.ReadFailed, "module 'other.dll' not loaded"), (r["nomod"].Status, r["nomod"].Error));
    }
}
