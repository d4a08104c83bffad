namespace SroRemote.Assets;

/// <summary>net48's System.Numerics.BitOperations (from Polyfill) lacks TrailingZeroCount,
/// which DdjImage needs for its channel masks.</summary>
internal static class BitOperations
{
    public static int TrailingZeroCount(uint v)
    {
        if (v == 0) return 32;
        int n = 0;
        for (; (v & 1) == 0; v >>= 1) n++;
        return n;
    }
}
