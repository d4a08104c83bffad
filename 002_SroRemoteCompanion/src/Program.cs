/*
 * Declares shared types: chat channel codes, the stall sale record and the custom HTTP header
 * names.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace SroRemote.Companion;

public enum ChatType : byte { AllNormal = 1, Pm = 2, All = 3, Party = 4, Guild = 5, Union = 11 }

public sealed record StallSale(DateTimeOffset Time, string Char, string Items, long Gold);

public static class RelayHeaders
{
    /// <summary>
    /// Header names are kept as constants so code that sets and reads a header uses one spelling.
    /// </summary>
    public const string Bridge = "X-Sro-Bridge", Device = "X-Sro-Dev", Time = "X-Sro-Ts",
                        Nonce = "X-Sro-Nonce", Signature = "X-Sro-Sig", Relay = "X-Sro-Relay", ClientIp = "X-Sro-Ip";
}
