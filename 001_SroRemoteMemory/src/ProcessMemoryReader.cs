/*
 * Opens a handle to another process with only read and query access, then serves IMemoryReader
 * calls against it: raw reads, the list of committed readable regions, and the loaded modules with
 * their base and size. The constructor checks the target's bitness with IsWow64Process. That sets
 * PointerSize unless an override is given, and it caps both TryRead and the region walk at 4 GiB
 * for 32-bit targets. Modules are listed once and cached in _modules for the reader's lifetime, so
 * modules loaded later are not seen. Dispose closes the handle, which is never reopened.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SroRemote.Memory;

/// <summary>Windows <c>ReadProcessMemory</c> implementation. Opened once; <c>VirtualQueryEx</c>
/// walks the address space; modules obtained via <c>EnumProcessModulesEx(LIST_MODULES_ALL)</c>.</summary>
public sealed class ProcessMemoryReader : IMemoryReader, IDisposable
{
    // Minimum needed to read; PROCESS_QUERY_INFORMATION helps wow64-state detection.
    // VM_WRITE (0x20) is intentionally not granted: never write to the client.
    private const uint PROCESS_VM_READ = 0x0010;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint MEM_COMMIT = 0x1000;
    private const uint MEM_IMAGE = 0x0100_0000;
    private const uint PAGE_GUARD = 0x100;
    private const uint PAGE_NOACCESS = 0x01;
    private const uint LIST_MODULES_ALL = 0x03;

    /// <summary>
    /// Owned by this instance: opened in the constructor, closed only by Dispose, and passed to
    /// every native call.
    /// </summary>
    private readonly nint _handle;
    /// <summary>
    /// Stays null until GetModules first succeeds, and is then returned unchanged on every later
    /// call.
    /// </summary>
    private IReadOnlyList<ModuleInfo>? _modules;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsWow64Process(nint h, out bool wow64);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(nint h, nint address, byte[] buffer, nint size, out nint read);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint VirtualQueryEx(nint h, nint address, out MEMORY_BASIC_INFORMATION mbi, nint length);
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EnumProcessModulesEx(nint h, [Out] nint[] modules, uint cb, out uint needed, uint filter);
    [DllImport("psapi.dll", EntryPoint = "GetModuleBaseNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetModuleBaseNameW(nint h, nint module, StringBuilder name, uint size);
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetModuleInformation(nint h, nint module, out MODULEINFO info, uint cb);

    /// <summary>
    /// Field order and the use of nint for pointer-sized fields follow the native structure,
    /// because VirtualQueryEx writes into it and the length passed is Marshal.SizeOf of this
    /// struct.
    /// </summary>
    private struct MEMORY_BASIC_INFORMATION
    {
        public nint BaseAddress, AllocationBase;
        public uint AllocationProtect;
        public nint RegionSize;
        public uint State, Protect, Type;
    }

    private struct MODULEINFO
    {
        public nint lpBaseOfDll;
        public uint SizeOfImage;
        public nint EntryPoint;
    }

    public int ProcessId { get; }
    public int PointerSize { get; }

    public ProcessMemoryReader(int processId, int? pointerSizeOverride = null)
    {
        _handle = OpenProcess(PROCESS_VM_READ | PROCESS_QUERY_INFORMATION, false, processId);
        // OpenProcess returns 0 on failure, and the error must be read straight away because
        // SetLastError is set on the import.
        if (_handle == 0)
        {
            int err = Marshal.GetLastWin32Error();
            // Code 5 maps to a hint to run the companion as administrator, 87 and 1008 map to
            // "game closed, reselect the character", and anything else gets a generic message; the
            // process id and code are appended.
            string why = err switch
            {
                5 => "oyun açılamadı: oyun yönetici olarak çalışıyorsa SroRemote Companion'ı da yönetici olarak başlat",
                87 or 1008 => "oyun kapanmış, karakteri yeniden seç",
                _ => "oyun açılamadı, karakteri yeniden seç",
            };
            throw new System.ComponentModel.Win32Exception(err, $"{why} (OpenProcess {processId}, hata {err})");
        }
        ProcessId = processId;
        // This has to run after _handle is assigned, because IsTarget32Bit queries through it, and
        // PointerSize on the next line depends on its result.
        Is32BitProcess = IsTarget32Bit();
        PointerSize = pointerSizeOverride ?? (Is32BitProcess ? 4 : 8);
    }

    public bool Is32BitProcess { get; }

    private bool IsTarget32Bit()
    {
        // On a 32-bit OS every process is 32-bit; on a 64-bit OS a WOW64 process is 32-bit. A
        // failed query throws rather than guessing.
        if (!Environment.Is64BitOperatingSystem) return true;
        if (!IsWow64Process(_handle, out bool wow64))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return wow64;
    }

    public bool TryRead(ulong address, byte[] buffer)
    {
        // An empty buffer succeeds without a native call.
        if (buffer.Length == 0) return true;
        // For a 32-bit target, a range that crosses 4 GiB is refused. For example, 0x2000 bytes at
        // 0xFFFF_F000 would end at 0x1_0000_1000, so the method returns false.
        if (Is32BitProcess && address + (ulong)buffer.Length > 0x1_0000_0000UL) return false;
        // A read that copies fewer bytes than requested counts as a failure.
        return ReadProcessMemory(_handle, Ptr(address), buffer, buffer.Length, out nint read) && read == buffer.Length;
    }

    /// <summary>
    /// In a 32-bit host only the low 32 bits of the address are kept.
    /// </summary>
    private static nint Ptr(ulong a) => IntPtr.Size == 4 ? (nint)(uint)a : (nint)a;
    /// <summary>
    /// In a 32-bit host the signed value is taken as unsigned, so 0x8000_0000 stays 0x8000_0000
    /// instead of sign-extending.
    /// </summary>
    private static ulong U(nint p) => IntPtr.Size == 4 ? (uint)((IntPtr)p).ToInt32() : (ulong)((IntPtr)p).ToInt64();

    /// <summary>
    /// Walks the address space from 0, starting each query at the end of the previous region.
    /// </summary>
    public IReadOnlyList<MemoryRegion> GetReadableRegions()
    {
        var regions = new List<MemoryRegion>();
        ulong addr = 0;
        // 32-bit processes live entirely within the 4 GiB address space.
        ulong end = Is32BitProcess ? 0x1_0000_0000UL : 0x0000_7FFF_FFFF_FFFFUL;
        int mbiSize = Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();

        while (addr < end)
        {
            // When VirtualQueryEx returns 0, the walk stops and the regions gathered so far are
            // returned.
            if (VirtualQueryEx(_handle, Ptr(addr), out var mbi, mbiSize) == 0) break;
            ulong rbase = U(mbi.BaseAddress);
            ulong rsize = U(mbi.RegionSize);
            // A zero size would never advance addr, so breaking here prevents an endless loop.
            if (rsize == 0) break;

            // Only committed, readable regions are kept. Their size is clipped to end, and IsImage
            // records whether the memory belongs to a mapped image.
            if (mbi.State == MEM_COMMIT && IsReadable(mbi.Protect))
                regions.Add(new MemoryRegion(rbase, Math.Min(rsize, end - rbase), mbi.Protect, mbi.Type == MEM_IMAGE));

            addr = rbase + rsize;
        }
        return regions;
    }

    private static bool IsReadable(uint protect)
    {
        if ((protect & PAGE_GUARD) != 0 || protect == PAGE_NOACCESS || protect == 0) return false;
        // For example, a value with a modifier bit above the low byte on top of 0x04 still reduces
        // to 0x04 and counts as readable.
        uint baseProt = protect & 0xFF; // ignore modifier bits (NOCACHE/WRITECOMBINE)
        return baseProt is 0x02 /*R*/ or 0x04 /*RW*/ or 0x08 /*WC*/ or 0x20 /*RX*/ or 0x40 /*RWX*/ or 0x80 /*WCX*/;
    }

    public IReadOnlyList<ModuleInfo> GetModules()
    {
        if (_modules is not null) return _modules;

        // The buffer has a fixed 1024 slots. If needed reports more, count is clamped below and
        // the extra modules are dropped.
        var hMods = new nint[1024];
        uint needed = 0;
        int err = 0;
        // The enum can fail (299) while the game is still writing/decrypting the module
        // list right after entering the world — retry in that short window.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (EnumProcessModulesEx(_handle, hMods, (uint)(hMods.Length * IntPtr.Size), out needed, LIST_MODULES_ALL))
            { err = 0; break; }
            err = Marshal.GetLastWin32Error();
            // Only error 299 is retried, up to three attempts 150 ms apart; any other error ends
            // the loop at once. If all three attempts fail with 299, err stays 299 and the method
            // throws.
            if (err != 299) break;
            Thread.Sleep(150);
        }
        if (err != 0)
            throw new System.ComponentModel.Win32Exception(err,
                $"{(err switch { 5 => "oyun yönetici olarak çalışıyorsa SroRemote Companion'ı da yönetici olarak başlat", 6 => "oyun kapanmış, karakteri yeniden seç", 299 => "oyun hâlâ açılıyor olabilir - karakterle oyuna tam girip tekrar seç", _ => "oyun okunamadı, karakterle tam giriş yapıp tekrar seç" })} (modüller okunamadı, hata {err})");

        // needed is a byte count, so dividing by the handle size gives the number of handles.
        int count = Math.Min(hMods.Length, (int)(needed / (uint)IntPtr.Size));
        var list = new List<ModuleInfo>(count);
        var name = new StringBuilder(260);

        for (int i = 0; i < count; i++)
        {
            name.Clear();
            // A module whose name or information cannot be read is skipped instead of failing the
            // whole list.
            if (GetModuleBaseNameW(_handle, hMods[i], name, (uint)name.Capacity) == 0) continue;
            if (!GetModuleInformation(_handle, hMods[i], out var mi, (uint)Marshal.SizeOf<MODULEINFO>())) continue;
            list.Add(new ModuleInfo(name.ToString(), U(mi.lpBaseOfDll), mi.SizeOfImage));
        }
        // The list is cached only after a successful enumeration, so a call that threw is retried
        // in full next time.
        return _modules = list;
    }

    public void Dispose() => CloseHandle(_handle);
}
