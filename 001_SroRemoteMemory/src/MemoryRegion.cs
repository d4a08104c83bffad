/*
 * Describes one memory region; End is the address just past its last byte.
 */
namespace SroRemote.Memory;

public sealed record MemoryRegion(ulong Base, ulong Size, uint Protect, bool IsImage)
{
    public ulong End => Base + Size;
}
