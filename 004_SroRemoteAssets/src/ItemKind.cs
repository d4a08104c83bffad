namespace SroRemote.Assets;

/// <summary>What an item is for the Inventory pane (see ItemCatalog.Classify).</summary>
public enum ItemKind { Other, Equipment, MagicStone, AttrStone, Elixir, LuckyPowder }

/// <summary>What a reinforce elixir or a piece of equipment belongs to. Protector is the
/// stat block of a protector piece (defense with a block ratio).</summary>
public enum ReinforceTarget { None, Weapon, Shield, Armor, Protector, Accessory }
