using System.Text.Json;
using SroRemote.Security;

namespace SroRemote.Assets;

/// <summary>One shop-catalog tab and its wares.</summary>
public sealed record ShopTab(string Code, string Name, List<ShopGood> Goods);

/// <summary>An NPC: its id, code name, display name, region, position and whether it
/// keeps a shop.</summary>
public sealed record NpcInfo(int Id, string Code, string Name, int Region, float X, float Y, float Z, bool HasShop);
