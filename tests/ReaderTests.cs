/*
 * Runs each M1SchemaReader job against one game process that the whole class shares, and compares
 * the decoded JSON with the values the save lays out. The Object and Array helpers cast what
 * TestGame.Json returns: JSON objects become dictionaries and JSON lists become object arrays.
 * Whole numbers come back as int and fractions as decimal, so expected values are written as 60 or
 * 0.125m. The tests cover the hero paths, the rules for data the save leaves out, the table
 * counts, the equip grid and both UI trees.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// The game-data jobs, read from the stand-in running tests/save.json.
/// </summary>
public class ReaderTests : IClassFixture<TestGame> {
    private static Dictionary<string, object> Object(object value) {
        return (Dictionary<string, object>)value;
    }

    private static object[] Array(object value) {
        return (object[])value;
    }

    [Fact]
    public void SnapshotReadsTheHeroesOfEachPath() {
        var paths = Object(TestGame.Json(M1SchemaReader.SnapshotJson())["paths"]);
        // The list path keeps the heroes in the order of the save's indices.
        Assert.Equal(new object[] { "测试者", "Second" }, Array(paths["heroMgr.heroList.list"]).Select(h => Object(h)["name"]));
        // frontHeroes comes back as an array even though it holds one hero.
        Assert.Equal("Second", Object(Array(paths["frontHeroes"]).Single())["name"]);
        var hero = Object(paths["heroMgr.selectHero"]);
        Assert.Equal(60, hero["level"]);
        Assert.Equal(true, hero["isLevelUp"]);
        // Dictionary keys come back as strings, in entry order.
        Assert.Equal(new object[] { "101", "105" }, Object(hero["attributes"]).Keys);
        Assert.Equal(0.125m, Object(hero["attributes"])["105"]);
        var item = Object(Array(hero["equipment"]).Single());
        Assert.Equal("Test Blade", item["itemName"]);
        Assert.Equal("Weapon", item["partName"]);
        Assert.Equal(3, item["forgeLevel"]);
        // des is the stored format text, with its placeholder left unfilled.
        Assert.Equal("Attack +{0}", Object(Array(item["affixes"]).Single())["des"]);
        var rune = Object(Array(item["runes"])[0]);
        Assert.Equal("Ice Rune", rune["name"]);
        Assert.Equal(9, Object(Array(rune["affixes"]).Single())["value"]);
        Assert.Equal(120, Object(item["attributes"])["101"]);
        var talent = Object(Array(hero["talents"])[0]);
        // The false flags share a word with the true one.
        Assert.Equal(new object[] { 3001, 4, false, false, true, 2, "Focus" }, new[] { talent["id"], talent["level"], talent["isFixed"], talent["isInspired"], talent["isAlien"], talent["baseLevel"], talent["name"] });
    }

    [Fact]
    public void SnapshotKeepsTheReadersRulesForWhatTheSaveLeavesOut() {
        var paths = Object(TestGame.Json(M1SchemaReader.SnapshotJson())["paths"]);
        var hero = Object(paths["heroMgr.selectHero"]);
        // A removed dictionary entry is skipped.
        Assert.Equal(new object[] { "1", "3" }, Object(hero["mainAttributes"]).Keys);
        // The empty slot before the item still counts for its position.
        var item = Object(Array(hero["equipment"]).Single());
        Assert.Equal(1, item["position"]);
        // An affix without save data is left out, a rune slot without it is kept with -1.
        Assert.Single(Array(item["affixes"]));
        Assert.Equal(-1, Object(Array(item["runes"])[1])["runeId"]);
        // A talent without save data still reads its own fields.
        var extra = Object(Array(hero["talents"])[1]);
        Assert.Equal(new object[] { -1, true, "No Save" }, new[] { extra["id"], extra["isRuneWords"], extra["name"] });
    }

    [Fact]
    public void TablesListTheRowsOfEachDictionary() {
        var tables = TestGame.Json(M1SchemaReader.TablesJson());
        var counts = Object(tables["counts"]);
        // The row with id 0 and the removed entry are not rows; a dictionary the game lacks is empty.
        Assert.Equal(new object[] { 1, 1, 0 }, new[] { counts["TSkill"], counts["TRune"], counts["TEquip"] });
        // Twelve entries are counted, so counts also covers the tables the game lacks, such as
        // TEquip at 0.
        Assert.Equal(12, counts.Count);
        var skill = Object(Array(Object(tables["tables"])["TSkill"]).Single());
        Assert.Equal("Strike", skill["name"]);
        // castDis is a float in memory and decodes as the decimal 1.75.
        Assert.Equal(1.75m, skill["castDis"]);
        // weaponArr is an int array, read element by element into a JSON list.
        Assert.Equal(new object[] { 3, 4 }, Array(skill["weaponArr"]));
        Assert.Equal(new object[] { 901 }, Array(Object(Array(Object(tables["tables"])["TRune"]).Single())["affixArr"]));
    }

    [Fact]
    public void EquipFieldFindsTheGridOfEightCells() {
        var field = TestGame.Json(M1SchemaReader.UiEquipFieldJson());
        Assert.Equal(true, Object(field["layout"])["gridValid"]);
        var cells = Array(field["cells"]).Select(Object).ToList();
        // The grid has eight cells: the first is at x -50, y 120 and the last mirrors it at 50,
        // -120.
        Assert.Equal(8, cells.Count);
        Assert.Equal(new object[] { -50, 120 }, new[] { cells[0]["x"], cells[0]["y"] });
        Assert.Equal(new object[] { 50, -120 }, new[] { cells[7]["x"], cells[7]["y"] });
    }

    [Fact]
    public void HeroPageTreeListsTheOpenPanelsToTheDepthAsked() {
        // Only the panels the save opens are listed, so of the four hero page panels just
        // mainAttrRoot and equipFieldRoot come back, in the order of their offsets 0x30 and 0x40.
        var trees = Array(TestGame.Json(M1SchemaReader.UiTreeJson(1))["trees"]).Select(Object).ToList();
        Assert.Equal(new object[] { "mainAttrRoot", "equipFieldRoot" }, trees.Select(t => t["panel"]));
        var root = Object(trees[0]["tree"]);
        Assert.Equal("MainAttr", root["name"]);
        // sizeDelta is the fourth rect value, so it is the float pair at the transform's +0xC8 + 3
        // × 8 = +0xE0.
        Assert.Equal(new object[] { 300, 120 }, Array(root["sizeDelta"]));
        var power = Object(Array(root["children"]).Single());
        Assert.Equal(new object[] { 0, 40 }, Array(power["anchoredPosition"]));
        // Nodes at the depth asked carry no children; a depth of 0 means 6.
        Assert.False(power.ContainsKey("children"));
        var deep = TestGame.Json(M1SchemaReader.UiTreeJson(0));
        // The reply echoes the depth it used, so a request for 0 reports 6.
        Assert.Equal(6, deep["depth"]);
        // Deep sits below the cut that depth 1 makes, so finding it shows that the larger default
        // depth was used.
        Assert.Contains("\"Deep\"", M1SchemaReader.UiTreeJson(0));
    }

    [Fact]
    public void TalentPageTreeReadsTheRootAndTheNamedPanels() {
        // The root panel's wrapper points at its GameObject at +0x30, while the other panels'
        // wrappers use +0x10.
        var root = Object(Object(Array(TestGame.Json(M1SchemaReader.UiTreeJsonTalent(3, "root"))["trees"]).Single())["tree"]);
        Assert.Equal("TalentPage", root["name"]);
        // pivot is the fifth rect value, read from +0xC8 + 4 × 8 = +0xE8.
        Assert.Equal(new object[] { 0.5m, 0.25m }, Array(root["pivot"]));
        Assert.Equal("Tree", Object(Array(root["children"]).Single())["name"]);
        var panels = Array(TestGame.Json(M1SchemaReader.UiTreeJsonTalent(3, "talentRoot"))["trees"]).Select(Object).ToList();
        // Asking for talentRoot returns all four non-root panels, not just the one named.
        Assert.Equal(new object[] { "attackRoot", "talentRoot", "floorRoot", "extraRoot" }, panels.Select(p => p["panel"]));
        // attackRoot has no layout in the save, so its entry is present with a null tree.
        Assert.Null(panels[0]["tree"]);
        Assert.Equal(new object[] { 640, 480 }, Array(Object(panels[1]["tree"])["sizeDelta"]));
    }
}
