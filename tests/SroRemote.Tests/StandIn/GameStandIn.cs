using System.Diagnostics;

namespace SroRemote.Tests.StandIn;

/// <summary>
/// Starts the stand-in game client (stubs/game, built by stubs/Makefile) from a fresh client folder
/// as sro_client.exe, with a memory image laid out here: regions at their addresses with Windows
/// PAGE_* protection, module regions mapped as that module. Dispose ends it and removes the folder.
/// </summary>
public sealed class GameStandIn : IDisposable
{
    public const uint ReadOnly = 0x02, ReadWrite = 0x04, ExecuteRead = 0x20, NoAccess = 0x01;

    private sealed record Region(ulong Address, string? Module, uint Protect, byte[] Data);
    private readonly List<Region> _regions = new();
    private Process? _proc;

    /// <summary>The client folder (holds sro_client.exe, the image and the remote-thread log).</summary>
    public string ClientDir { get; } = Path.Combine(Path.GetTempPath(), "sro-standin-" + Guid.NewGuid().ToString("N"));
    public string ExePath => Path.Combine(ClientDir, "sro_client.exe");
    public int Pid => _proc?.Id ?? throw new InvalidOperationException("not started");

    /// <summary>The stubs/ folder, found upwards from the test output.</summary>
    public static string StubsDir
    {
        get
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "Makefile"))) return Path.Combine(d.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/ not found");
        }
    }

    /// <summary>Adds a region (page-aligned address and size); module names it as part of that module.</summary>
    public GameStandIn Map(ulong address, int size, uint protect = ReadWrite, string? module = null)
    {
        _regions.Add(new Region(address, module, protect, new byte[size]));
        return this;
    }

    /// <summary>Puts bytes into the image at an address inside a mapped region.</summary>
    public GameStandIn Put(ulong address, byte[] bytes)
    {
        var r = _regions.First(r => address >= r.Address && address + (ulong)bytes.Length <= r.Address + (ulong)r.Data.Length);
        bytes.CopyTo(r.Data, (int)(address - r.Address));
        return this;
    }

    public GameStandIn U32(ulong address, uint value) => Put(address, BitConverter.GetBytes(value));

    /// <summary>Writes the image, starts sro_client.exe on it and waits until it is mapped.</summary>
    public GameStandIn Start()
    {
        Directory.CreateDirectory(ClientDir);
        File.Copy(Path.Combine(StubsDir, "game", "sro_game"), ExePath);
        string image = Path.Combine(ClientDir, "image.bin");
        using (var w = new BinaryWriter(File.Create(image)))
        {
            w.Write((uint)_regions.Count);
            foreach (var r in _regions)
            {
                var name = System.Text.Encoding.UTF8.GetBytes(r.Module ?? "");
                w.Write(r.Address); w.Write((ulong)r.Data.Length); w.Write(r.Protect);
                w.Write(name.Length); w.Write(name);
                w.Write((uint)r.Data.Length); w.Write(r.Data);
            }
        }
        _proc = Process.Start(new ProcessStartInfo(ExePath, $"\"{image}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = ClientDir });
        if (_proc!.StandardOutput.ReadLine() != "ready")
            throw new InvalidOperationException("stand-in did not start: " + _proc.StandardError.ReadToEnd());
        return this;
    }

    /// <summary>CreateRemoteThread calls the stand-in's winapi recorded: (start address, parameter).</summary>
    public IReadOnlyList<(ulong Start, ulong Param)> RemoteThreads()
    {
        string log = Path.Combine(ClientDir, "remote_threads.log");
        if (!File.Exists(log)) return Array.Empty<(ulong, ulong)>();
        return File.ReadAllLines(log).Select(l => l.Split(' '))
            .Select(p => (Convert.ToUInt64(p[0], 16), Convert.ToUInt64(p[1], 16))).ToList();
    }

    /// <summary>Ends the stand-in (waited for, so its pid is gone) and removes the client folder.</summary>
    public void Dispose()
    {
        if (_proc is { HasExited: false }) { _proc.Kill(); _proc.WaitForExit(); }
        _proc?.Dispose();
        try { Directory.Delete(ClientDir, true); } catch (IOException) { }
    }
}
