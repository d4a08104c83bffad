/*
 * Turns an AddressSpec into a final address by walking a pointer chain through an IMemoryReader.
 * Resolve starts at the module base plus Base, or at Base alone when Module is null. It then reads
 * one pointer per offset except the last, which is only added. Any missing module, unreadable
 * pointer or null link ends the walk with a ResolveResult that carries a message instead of an
 * address.
 */
using System.Text.Json.Serialization;

namespace SroRemote.Memory;

/// <summary>
/// Addressing model: [base] + [base]-[o0] + [o0]-[o1]... + o_N
/// Module == null means the base address is absolute.
/// Last offset is added but NOT dereferenced.
/// </summary>
public sealed record AddressSpec(
    string? Module,
    ulong? Base,
    IReadOnlyList<long> Offsets)
{
    /// <summary>
    /// Only Base decides whether a spec counts as configured; Module and Offsets may be set without
    /// it.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => Base.HasValue;
}

public sealed record ResolveResult(ulong? Address, string? Error)
{
    public static ResolveResult Ok(ulong a) => new(a, null);
    public static ResolveResult Fail(string e) => new(null, e);
}

public static class AddressResolver
{
    public static ResolveResult Resolve(IMemoryReader r, AddressSpec spec)
    {
        if (spec.Base is null)
            return ResolveResult.Fail("not configured");

        ulong cur;
        if (spec.Module is not null)
        {
            var m = r.FindModule(spec.Module);
            if (m is null)
                return ResolveResult.Fail($"module '{spec.Module}' not loaded");
            cur = m.Base + spec.Base.Value;
        }
        else
        {
            cur = spec.Base.Value;
        }

        if (spec.Offsets.Count == 0)
            return ResolveResult.Ok(cur);

        // Example with offsets [0x10, 0x8]: read p0 at cur here, read p1 at p0+0x10 in the loop,
        // then return p1+0x8.
        if (!r.TryReadPointer(cur, out var next))
            return ResolveResult.Fail($"cannot read pointer at 0x{cur:X}");

        for (int i = 0; i < spec.Offsets.Count - 1; i++)
        {
            if (next == 0) return ResolveResult.Fail($"null pointer at level {i}");
            // The unchecked cast wraps a negative offset, so adding it subtracts.
            ulong at = next + unchecked((ulong)spec.Offsets[i]);
            if (!r.TryReadPointer(at, out next))
                return ResolveResult.Fail($"cannot read pointer at 0x{at:X} (level {i + 1})");
        }

        if (next == 0)
            return ResolveResult.Fail($"null pointer at level {spec.Offsets.Count - 1}");

        return ResolveResult.Ok(next + unchecked((ulong)spec.Offsets[^1]));
    }
}
