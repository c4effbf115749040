/*
 * Maps the market's numeric main and sub category codes to display labels. Main holds one label
 * per main code. Sub holds, for each main code, a table from sub code to label. LabelForMain and
 * LabelForSub read these tables, and each returns its own fallback text when a code is null or
 * missing, so the window always has a string to show.
 */
using System.Collections.Generic;

namespace Quavilia.Libs
{
    /// <summary>Friendly label maps for the Help Trading window.</summary>
    internal static class MarketCategories
    {
        // MainCategory -> label
        public static readonly Dictionary<int, string> Main = new Dictionary<int, string>
        {
            { 1, "Main Weapon" },       { 5, "Sub-Weapon" },       { 10, "Awakening" },
            { 15, "Armor" },            { 20, "Accessories" },     { 85, "Artifacts" },
            { 25, "Material" },         { 30, "Enhancement/Upgrade" },
            { 55, "Pearl Item" },       { 35, "Consumables" },     { 40, "Life Tools" },
            { 45, "Alchemy Stone" },    { 50, "Magic Crystal" },   { 65, "Mount" },
            { 70, "Ship" },             { 75, "Wagon" },           { 80, "Furniture" },
        };

        // sub-categories keyed by main → {sub → label}
        public static readonly Dictionary<int, Dictionary<int, string>> Sub = new Dictionary<int, Dictionary<int, string>>
        {
            { 1, new Dictionary<int, string> { {1,"Longsword"},{2,"Longbow"},{3,"Amulet"},{4,"Axe"},{5,"Shortsword"},{6,"Blade"},{7,"Staff"},{8,"Kriegsmesser"},{9,"Gauntlet"},{10,"Crescent Pendulum"},{11,"Crossbow"},{12,"Florang"},{13,"Battle Axe"},{14,"Shamshir"},{15,"Morning Star"},{16,"Kyve"},{17,"Serenaca"} } },
            { 5, new Dictionary<int, string> { {1,"Shield"},{2,"Dagger"},{3,"Talisman"},{4,"Ornamental Knot"},{5,"Trinket"},{6,"Horn Bow"},{7,"Kunai"},{8,"Shuriken"},{9,"Vambrace"},{10,"Noble Sword"},{11,"Ra'ghon"},{12,"Vitclari"},{13,"Haladie"},{14,"Quoratum"},{15,"Mareca"} } },
            { 10, new Dictionary<int, string> { {1,"Greatsword"},{2,"Scythe"},{3,"Iron Buster"},{4,"Kamasylven Sword"},{5,"Celestial Bo Staff"},{6,"Lancia"},{7,"Crescent Blade"},{8,"Kerispear"},{9,"Sura Katana"},{10,"Sah Chakram"},{11,"Aad Sphera"},{12,"Godr Sphera"},{13,"Vediant"},{14,"Gardbrace"},{15,"Cestus"},{16,"Crimson Glaives"},{17,"Greatbow"},{18,"Greatbow"},{19,"Jordun"},{20,"Dual Glaives"},{21,"Sting"},{22,"Kibelius"},{23,"Patraca"} } },
            { 15, new Dictionary<int, string> { {1,"Helmet"},{2,"Armor"},{3,"Gloves"},{4,"Shoes"},{5,"Functional Clothes"},{6,"Crafted Clothes"} } },
            { 20, new Dictionary<int, string> { {1,"Ring"},{2,"Necklace"},{3,"Earring"},{4,"Belt"} } },
            { 25, new Dictionary<int, string> { {1,"Ore/Gem"},{2,"Plants"},{3,"Seed/Fruit"},{4,"Leather"},{5,"Blood"},{6,"Meat"},{7,"Seafood"},{8,"Misc."},{9,"Dyes"} } },
            { 30, new Dictionary<int, string> { {1,"Black Stone"},{2,"Upgrade"},{3,"Failstacks"} } },
            { 35, new Dictionary<int, string> { {1,"Offensive Elixir"},{2,"Defensive Elixir"},{3,"Functional Elixir"},{4,"Food"},{5,"Potion"},{6,"Siege Items"},{7,"Item Parts"},{8,"Other Consumables"} } },
            { 40, new Dictionary<int, string> { {1,"Lumbering Axe"},{2,"Fluid Collector"},{3,"Butcher Knife"},{4,"Pickaxe"},{5,"Hoe"},{6,"Tanning Knife"},{7,"Fishing Tools"},{8,"Matchlock"},{9,"Alchemy/Crafting"},{10,"Other Tools"} } },
            { 45, new Dictionary<int, string> { {1,"Destruction"},{2,"Protection"},{3,"Life"},{4,"Spirit Stone"} } },
            { 50, new Dictionary<int, string> { {1,"Main Weapon"},{2,"Sub-Weapon"},{3,"Awakening Weapon"},{4,"Helmet"},{5,"Armor"},{6,"Gloves"},{7,"Shoes"},{8,"Versatile"} } },
            { 55, new Dictionary<int, string> { {1,"Male Apparel (Set)"},{2,"Female Apparel (Set)"},{3,"Male Apparel (Individual)"},{4,"Female Apparel (Individual)"},{5,"Class-Based Apparel (Set)"},{6,"Functional"},{7,"Mount"},{8,"Pet"} } },
            { 65, new Dictionary<int, string> { {1,"Registration"},{2,"Feed"},{3,"Champron"},{4,"Barding"},{5,"Saddle"},{6,"Stirrups"},{7,"Horseshoe"},{8,"[Elephant] Stirrups"},{9,"[Elephant] Armor"},{10,"[Elephant] Mask"},{11,"[Elephant] Saddle"},{12,"Courser Training"} } },
            { 70, new Dictionary<int, string> { {1,"Registration"},{2,"Cargo"},{3,"Prow"},{4,"Decoration"},{5,"Totem"},{6,"Figurehead"},{7,"Plating"},{8,"Cannon"},{9,"Sail"} } },
            { 75, new Dictionary<int, string> { {1,"Registration"},{2,"Wheel"},{3,"Cover"},{4,"Flag"},{5,"Emblem"},{6,"Lamp"} } },
            { 80, new Dictionary<int, string> { {1,"Bed"},{2,"Bedside Table/Table"},{3,"Wardrobe/Bookshelf"},{4,"Sofa/Chair"},{5,"Chandelier"},{6,"Floor/Carpet"},{7,"Wall/Curtain"},{8,"Decoration"},{9,"Others"} } },
            { 85, new Dictionary<int, string> { {1,"Mouth Artifact"},{2,"Earring Artifact"},{3,"Lightstone of Fire"},{4,"Lightstone of Earth"},{5,"Lightstone of Wind"},{6,"Lightstone of Flora"},{7,"Special Lightstone"} } },
        };

        /// <summary>
        /// HasValue is tested first, so Value is never read on null. A null code and an unknown
        /// code both give "All": 20 gives "Accessories", while 60, which is not in Main, gives
        /// "All".
        /// </summary>
        public static string LabelForMain(int? mainCat) => mainCat.HasValue && Main.TryGetValue(mainCat.Value, out var s) ? s : "All";

        /// <summary>
        /// The sub label depends on the main code because the same sub number means different
        /// things in different tables: 1 is "Longsword" under main 1 and "Shield" under main 5.
        /// </summary>
        public static string LabelForSub(int? mainCat, int? subCat)
        {
            // If either code is null the result is "All", so a main code alone never produces a
            // sub label, and a sub code without a main code is ignored.
            if (!mainCat.HasValue || !subCat.HasValue) return "All";
            // Both lookups must succeed: main 20 with sub 3 returns "Earring", and main 10 with
            // sub 5 returns "Celestial Bo Staff".
            if (Sub.TryGetValue(mainCat.Value, out var perMain) && perMain.TryGetValue(subCat.Value, out var s))
                return s;
            // Unlike LabelForMain, an unknown code here does not fall back to "All". Main 20 with
            // sub 9, or any sub under a main missing from Sub such as 60, returns text like "Sub
            // 9", so the raw number stays visible.
            return "Sub " + subCat.Value;
        }
    }
}
