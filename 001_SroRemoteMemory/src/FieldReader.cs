/*
 * Reads each configured field as a FieldReading. Every FieldDef is turned into an AddressSpec and
 * resolved. The value at that address is then either read as an MSVC wide string or as
 * ValueCodec.Size bytes that are decoded by kind. An unconfigured or unresolved field, or a failed
 * read, comes back as NotConfigured or ReadFailed with the address when known and an error
 * message.
 */
namespace SroRemote.Memory;

public enum FieldStatus { NotConfigured, Ok, ReadFailed }

public sealed record FieldReading(
    string Name,
    FieldStatus Status,
    ulong? Address,
    object? Value,
    string? Error,
    bool Verified);

public static class FieldReader
{
    public static IReadOnlyList<FieldReading> ReadAll(IMemoryReader r, OffsetConfig cfg) =>
        cfg.Fields.Select(kv => Read(r, kv.Key, kv.Value)).ToList();

    public static FieldReading Read(IMemoryReader r, string name, FieldDef def)
    {
        var spec = def.ToSpec();
        if (!spec.IsConfigured)
            return new(name, FieldStatus.NotConfigured, null, null, null, def.Verified);

        var res = AddressResolver.Resolve(r, spec);
        if (res.Address is null)
            return new(name, FieldStatus.ReadFailed, null, null, res.Error, def.Verified);

        var addr = res.Address.Value;
        // Wide strings go through ValueCodec with a limit of 256 instead of being read as a
        // fixed-size buffer.
        if (def.Kind == ValueKind.MsvcWString)
        {
            var s = ValueCodec.ReadMsvcWString(r, addr, 256);
            return s is null
                ? new(name, FieldStatus.ReadFailed, addr, null, $"no valid wstring at 0x{addr:X}", def.Verified)
                : new(name, FieldStatus.Ok, addr, s, null, def.Verified);
        }

        var buf = new byte[ValueCodec.Size(def.Kind, def.Length)];
        if (!r.TryRead(addr, buf))
            return new(name, FieldStatus.ReadFailed, addr, null, $"cannot read 0x{addr:X}", def.Verified);

        return new(name, FieldStatus.Ok, addr, ValueCodec.Decode(def.Kind, buf), null, def.Verified);
    }
}
