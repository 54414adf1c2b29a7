/*
 * Checks how the plugin changes the game's windows, building tip and recipe picker by driving the
 * shared UI objects and reading back their texts, colours, sizes and active flags. Each test
 * builds entities with the fixture's helpers (Converter, Incinerator, factory.Build), points a
 * window at them, then calls _OnUpdate or _OnOpen and asserts. The UI objects come from UIRoot and
 * are shared between tests, so toggles are clicked back before a test ends.
 */
namespace TrashStation.Tests
{
    using System.Linq;
    using CommonAPI.Systems;
    using UnityEngine;
    using UnityEngine.UI;
    using Xunit;

    // Jobs 8 to 11: the windows, the building tip and the recipe picker, read off the UI objects.
    public partial class JobTests
    {
        /// <summary>
        /// Searches inactive children too, and First throws if no Text has that name.
        /// </summary>
        static Text Named(Component root, string name) => root.GetComponentsInChildren<Text>(true).First(t => t.name == name);

        // The burned list's texts that show: its header and its rows.
        static string[] Shown(Component window)
        {
            var list = window.transform.Find("trash-burned-list");
            // Null means the list is hidden; otherwise only active Texts count, so rows in hidden
            // children are left out. The tests skip the first three texts before comparing.
            return list.gameObject.activeSelf ? list.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => t != null).ToArray() : null;
        }

        /// <summary>
        /// Invokes the listeners directly, so the button is pressed even while inactive.
        /// </summary>
        static void Click(Component window) => window.transform.Find("trash-burned-button").GetComponent<Button>().onClick.Invoke();

        [Fact]
        public void ConverterWindow()
        {
            var window = UIRoot.instance.uiGame.assemblerWindow;
            var grid = window.servingBox;
            var converter = Converter(out var asm);
            factory.InsertInto(converter, 0, 1101, 3, 0, out _);
            factory.InsertInto(converter, 0, Plugin.AssemblerItem, 1, 0, out _);
            window.factory = factory;
            window.assemblerId = asm;
            window.SyncServingStorage();
            Assert.Equal(GameMain.iconSet.itemIconIndex[Plugin.AssemblerItem], grid.iconIndexArray[0]);

            // On a converter the first slot's count and speed label are hidden, and the points
            // count stays white once no more points are needed.
            window._OnUpdate();
            Assert.False(grid.numTexts[0].enabled);
            Assert.False(window.transform.Find("assembler-speed-in-item0").gameObject.activeSelf);
            Assert.Equal("123", Named(window, "trash-points-count").text);
            Assert.Equal(Color.white, Named(window, "trash-points-count").color);
            Assert.Equal(Lang.F("{0} to go", 0), Named(window, "trash-points-left").text);
            // Open from the start, the most points first.
            var assembler = LDB.items.Select(Plugin.AssemblerItem).name;
            // Totals come from the rows: 1 + 3 = 4 items and 120 + 3 = 123 points, with the
            // 120-point row first.
            Assert.Equal(new[] { Lang.F("Burned: {0} items, {1} points", 4, 123), assembler, "×1", "120", "Iron Ingot", "×3", "3" }, Shown(window).Skip(3));

            // Closing hides the list on the next update, and the second click reopens it, because
            // the list starts open in the other tests too.
            Click(window);
            window._OnUpdate();
            Assert.Null(Shown(window));
            Click(window);

            // Another converter refills the list at once; below one recipe's need in the lack colour.
            var other = Converter(out asm);
            // Item 4242 has no entry in the item table, so its row shows "#4242", and 2 items at 5
            // points make 10.
            Ledger.Add(asm, 4242, 2, 5);
            window.assemblerId = asm;
            window._OnUpdate();
            Assert.Equal(new[] { Lang.F("Burned: {0} items, {1} points", 2, 10), "#4242", "×2", "10" }, Shown(window).Skip(3));
            // The lack colour is kept with its alpha forced to 1; 10 points leave 20 to go.
            Assert.Equal(new Color(grid.numLackColor.r, grid.numLackColor.g, grid.numLackColor.b, 1), Named(window, "trash-points-count").color);
            Assert.Equal(Lang.F("{0} to go", 20), Named(window, "trash-points-left").text);
            // A fresh converter with no ledger entries shows only the empty message.
            window.assemblerId = factory.entityPool[Converter(out _)].assemblerId;
            window._OnUpdate();
            Assert.Equal(new[] { Lang.T("Nothing burned yet") }, Shown(window).Skip(3));

            // Any other building puts everything back.
            window.assemblerId = factory.entityPool[factory.Build(Plugin.AssemblerItem, 7)].assemblerId;
            window._OnUpdate();
            Assert.True(grid.numTexts[0].enabled);
            Assert.True(window.transform.Find("assembler-speed-in-item0").gameObject.activeSelf);
            Assert.False(Named(window, "trash-points-count").gameObject.activeSelf);
            Assert.False(window.transform.Find("trash-burned-button").gameObject.activeSelf);
            Assert.Null(Shown(window));
        }

        [Fact]
        public void IncineratorWindow()
        {
            var window = UIRoot.instance.uiGame.generatorWindow;
            var entity = Incinerator(out var gen);
            factory.InsertInto(entity, 0, Plugin.AssemblerItem, 1, 0, out _);
            window.factory = factory;
            window.generatorId = gen;
            window._OnUpdate();

            // 120 units of 100 kJ at 0.8 and 166666 J a tick.
            var item = LDB.items.Select(Plugin.AssemblerItem);
            // 120 × 100 kJ × 0.8 = 9.6 MJ, and 9.6 MJ at 166666 J a tick lasts about 58 ticks,
            // shown as 1 s.
            Assert.Equal(Lang.F("Stock {0} ≈ {1}", "9.6 MJ", Lang.F("{0} s", 1)), Named(window, "trash-stock-text").text);
            Assert.Equal(item.name + " · 9.6 MJ · +25%", window.fuelText2.text);
            Assert.Same(item.iconSprite, window.fuelIcon2.sprite);
            // Closed at first; opened, beside the window in a copy of its background.
            Assert.Null(Shown(window));
            Click(window);
            window._OnUpdate();
            Assert.Equal(new[] { Lang.F("Burned: {0} items = {1}", 1, "9.6 MJ"), item.name, "×1", "9.6 MJ" }, Shown(window).Skip(3));
            var list = (RectTransform)window.transform.Find("trash-burned-list");
            // The list keeps this height even though it holds a single row.
            Assert.Equal(357, list.sizeDelta.y);
            Assert.NotNull(list.Find("glass/border"));
            // The copied background keeps its border but carries none of the window's texts.
            Assert.Null(list.Find("glass").GetComponentInChildren<Text>(true));

            // A plain power plant hides the stock line and the list.
            window.generatorId = factory.entityPool[factory.Build(Plugin.PlantItem)].powerGenId;
            window._OnUpdate();
            Assert.Null(Shown(window));
            Assert.False(Named(window, "trash-stock-text").gameObject.activeSelf);
            // Toggles the list back to closed, as the next test expects.
            Click(window);
        }

        [Fact]
        public void BuildingTip()
        {
            var converter = Converter(out _);
            var burner = Incinerator(out _);
            factory.InsertInto(converter, 0, 1101, 3, 0, out _);
            factory.InsertInto(burner, 0, 1301, 1, 0, out _);
            var tip = new EntityBriefInfo();
            tip.SetBriefInfo(factory, converter);
            // The converter's own stock shows, but its points item does not.
            Assert.Equal(3, tip.storage.items[1101].count);
            Assert.False(tip.storage.items.ContainsKey(Plugin.PointsItem));
            tip.SetBriefInfo(factory, burner);
            // The tip reports 2 of item 1301 after one more was inserted here, and the heat item
            // is not listed.
            Assert.Equal(2, tip.resource.items[1301]);
            Assert.False(tip.resource.items.ContainsKey(Plugin.HeatItem));
        }

        [Fact]
        public void RecipePicker()
        {
            var picker = UIRoot.instance.uiGame.recipePicker;
            var content = (RectTransform)picker.transform.Find("content");
            // Inactive buttons are included because the picker hides them while it is filtered.
            var buttons = picker.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b is UIButton || b is UITabButton).Select(b => b.gameObject).ToArray();
            GameMain.history.UnlockTech(Plugin.TechId);
            Assert.Equal(3, buttons.Length);

            // The converter's own type, or CommonAPI's filter that takes its first recipe.
            foreach (var filter in new[] { Plugin.RecipeType, ERecipeType.None })
            {
                picker.filter = filter;
                // CommonAPI's filter is set in both loop runs, so the None case is picked up only
                // through it.
                UIRecipePickerExtension.currentFilter = r => r.Type == Plugin.RecipeType;
                picker._OnOpen();
                // Only the six output recipes fill the array, and the slot after them is empty.
                Assert.Equal(Plugin.OutputRecipes, picker.protoArray.Take(6));
                Assert.Null(picker.protoArray[6]);
                Assert.Equal(GameMain.iconSet.recipeIconIndex[Plugin.FirstOutputRecipe], picker.indexArray[0]);
                Assert.All(buttons, b => Assert.False(b.activeSelf));
                // The icon grid is cut to six columns and one row.
                Assert.Equal(new Vector4(6, 1, 0.04f, 0.04f), picker.iconMat.GetVector("_Grid"));
                // One row of six no narrower than 330, moved up by the 30 the tabs took.
                Assert.Equal(new Vector2(330, 86), picker.pickerTrans.sizeDelta);
                Assert.Equal(new Vector2(276, 46), content.sizeDelta);
                Assert.Equal(new Vector2(0, -10), content.anchoredPosition);

                // Closing restores the game's size and offset and shows the buttons again, so the
                // next loop run starts from the unfiltered state.
                picker._OnClose();
                Assert.Equal(new Vector2(500, 300), picker.pickerTrans.sizeDelta);
                Assert.Equal(new Vector2(0, -40), content.anchoredPosition);
                Assert.All(buttons, b => Assert.True(b.activeSelf));
            }

            // Any other picker is left as the game made it.
            picker.filter = ERecipeType.Assemble;
            UIRecipePickerExtension.currentFilter = null;
            picker._OnOpen();
            // With no plugin filter the Assemble list starts at recipe ID 5, and the content keeps
            // its full size.
            Assert.Equal(5, picker.protoArray[0].ID);
            Assert.Equal(new Vector2(460, 230), content.sizeDelta);
            Assert.All(buttons, b => Assert.True(b.activeSelf));
        }
    }
}
