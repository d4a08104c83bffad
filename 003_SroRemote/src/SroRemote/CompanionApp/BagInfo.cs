using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SroRemote.CompanionApp
{
    /// <summary>Inventory fill info.</summary>
    public sealed record BagInfo(int Used, int Total, int HpPots, int MpPots, int Vigor, DateTimeOffset Time);
}
