using SroRemote.Assets;
using Xunit;

namespace SroRemote.Tests.Assets;

public class ItemCatalogTests
{
    [Fact]
    public void ClassifiesAlchemyByCodeBeforeEquipmentByType()
    {
        Assert.Equal((ItemKind.MagicStone, 4, ReinforceTarget.None), ItemCatalog.Classify("ITEM_ETC_ARCHEMY_MAGICSTONE_STR_4", 1, 6, 4));
        Assert.Equal((ItemKind.Elixir, 0, ReinforceTarget.Accessory), ItemCatalog.Classify("item_etc_archemy_reinforce_recipe_accessary_b", 3, 3, 7));
        Assert.Equal((ItemKind.LuckyPowder, 2, ReinforceTarget.None), ItemCatalog.Classify("ITEM_ETC_ARCHEMY_REINFORCE_PROB_UP_A_02", 3, 3, 2));
        Assert.Equal((ItemKind.Equipment, 3, ReinforceTarget.Armor), ItemCatalog.Classify("ITEM_CH_M_HEAVY_07_HA_A", 1, 11, 7));
        Assert.Equal((ItemKind.Equipment, 0, ReinforceTarget.None), ItemCatalog.Classify("ITEM_CH_JOB", 1, 7, 0));
        Assert.Equal((ItemKind.Other, 0, ReinforceTarget.None), ItemCatalog.Classify("ITEM_ETC_HP_POTION_01", 3, 1, 1));
    }

    [Fact]
    public void GivesEquipSlotsAndTypeNames()
    {
        Assert.Equal(6, ItemCatalog.EquipSlotFor(1, 6, 2));
        Assert.Equal(3, ItemCatalog.EquipSlotFor(1, 10, 5));
        Assert.Equal(11, ItemCatalog.EquipSlotFor(1, 12, 3));
        Assert.Equal(-1, ItemCatalog.EquipSlotFor(1, 3, 9));
        Assert.Equal(-1, ItemCatalog.EquipSlotFor(3, 6, 2));
        Assert.Equal("Heavy armor · Göğüs", ItemCatalog.TypeNameFor(1, 11, 3));
        Assert.Equal("Kılıç", ItemCatalog.TypeNameFor(1, 6, 2));
        Assert.Equal("", ItemCatalog.TypeNameFor(3, 1, 1));
    }

    [Fact]
    public void WritesOptionTextWithSigns()
    {
        Assert.Equal("Dayanıklılık +%40", ItemCatalog.OptionText("MATTR_DUR", 40));
        Assert.Equal("HP -5", ItemCatalog.OptionText("MATTR_DEC_HP", 5));
        Assert.Equal("Lucky (şans) 2", ItemCatalog.OptionText("MATTR_LUCK", 2));
        Assert.Equal("HPX +1", ItemCatalog.OptionText("HPX", 1));
    }

    [Fact]
    public void ReadsTheSealOfRareItems()
    {
        ItemInfo Item(string code) => new(1, code, "", null, 1, 6, 2, 1, ItemKind.Equipment, 1, ReinforceTarget.Weapon);
        Assert.Equal("Star", Item("ITEM_CH_SWORD_01_A_RARE").Seal);
        Assert.Equal("Sun", Item("ITEM_CH_SWORD_01_C_RARE").Seal);
        Assert.Null(Item("ITEM_CH_SWORD_01_D_RARE").Seal);
        Assert.Null(Item("ITEM_CH_SWORD_01_A").Seal);
    }
}
