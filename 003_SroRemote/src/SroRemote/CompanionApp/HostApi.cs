/*
 * Gathers the objects and callbacks a user interface needs into one object that is set only at
 * initialization; every member except Server is required.
 */
using System.Collections.Generic;
using SroRemote.Companion;

namespace SroRemote.CompanionApp;

// Uygulama ile arayüz arasındaki köprü.
internal sealed class HostApi
{
    public required Settings Settings { get; init; }
    public required PairingManager Pairing { get; init; }
    public required SecurityLog Log { get; init; }
    public required IReadOnlyList<string> Urls { get; init; }
    public required System.Func<List<(string Path, bool Enabled, bool Writable, bool Main)>> Folders { get; init; }
    public required System.Func<string, string?> AddFolder { get; init; }
    public required System.Action<string> RemoveFolder { get; init; }
    public required System.Func<string, string?> MakeMain { get; init; }
    public required System.Func<List<string>> RunningClients { get; init; }
    /// <summary>
    /// Server is optional, so it may be null and callers must check it before invoking it.
    /// </summary>
    public System.Func<(bool Ok, string Port, string Ip)>? Server { get; init; }
}
