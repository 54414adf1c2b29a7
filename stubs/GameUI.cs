// Plain stand-in for the game's UI that the plug-in patches: the UI root and its windows laid out
// as the game has them, the recipe picker, the building tip, tips, sounds and the item bundle.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ManualBehaviour : MonoBehaviour
{
    public bool active;
}

public class UIButton : MonoBehaviour { }
public class UIScrollZone : MonoBehaviour { }

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    static T Add<T>(Transform parent, string name, Vector2 size) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        return go.GetComponent<T>();
    }

    internal static void Build()
    {
        instance = new GameObject("UI Root").AddComponent<UIRoot>();
        var game = instance.uiGame = Add<UIGame>(instance.transform, "Game UI", new Vector2(1920, 1080));
        Font font = new Font("SAIRASB");

        var generator = game.generatorWindow = Add<UIPowerGeneratorWindow>(game.transform, "Power Generator Window", new Vector2(580, 400));
        var bg = Add<Image>(generator.transform, "panel-bg", new Vector2(580, 400));
        Add<Image>(bg.transform, "border", new Vector2(580, 400));
        Add<Text>(bg.transform, "title-text", new Vector2(300, 30)).text = "Power Generator";
        Add<UIButton>(bg.transform, "close-btn", new Vector2(30, 30));
        Transform fuel = Add<RectTransform>(generator.transform, "fuel-group", new Vector2(200, 60));
        generator.fuelIcon2 = Add<Image>(fuel, "fuel-icon", new Vector2(40, 40));
        generator.fuelText2 = Add<Text>(fuel, "fuel-text", new Vector2(160, 20));
        generator.fuelText2.font = font;

        var assembler = game.assemblerWindow = Add<UIAssemblerWindow>(game.transform, "Assembler Window", new Vector2(580, 400));
        assembler.windowTrans = (RectTransform)assembler.transform;
        var grid = assembler.servingBox = Add<UIStorageGrid>(assembler.transform, "serving-box", new Vector2(54, 54));
        grid.numTexts = new[] { Add<Text>(grid.transform, "num-text", new Vector2(50, 20)) };
        grid.numTexts[0].font = font;
        grid.iconIndexArray = new uint[1];
        grid.iconIndexBuffer = new ComputeBuffer(1, 4);
        grid.numLackColor = new Color(1f, 0.4f, 0.3f, 0.8f);
        Add<Text>(assembler.transform, "assembler-speed-in-item0", new Vector2(100, 20));

        var picker = game.recipePicker = Add<UIRecipePicker>(game.transform, "Recipe Picker", new Vector2(500, 300));
        picker.pickerTrans = (RectTransform)picker.transform;
        var content = Add<RectTransform>(picker.transform, "content", new Vector2(460, 230));
        content.anchoredPosition = new Vector2(0, -40);
        picker.typeButton1 = Add<UIButton>(picker.transform, "type-btn-1", new Vector2(100, 30));
        picker.typeButton1.transform.localPosition = new Vector3(0, 130, 0);
        picker.typeButton2 = Add<UIButton>(picker.transform, "type-btn-2", new Vector2(100, 30));
        Add<CommonAPI.Systems.UITabButton>(picker.transform, "tab-mod", new Vector2(100, 30));
        picker.iconMat = new Material(Shader.Find("UI/Recipe Icons"));
    }
}

public class UIGame : MonoBehaviour
{
    public UIPowerGeneratorWindow generatorWindow;
    public UIAssemblerWindow assemblerWindow;
    public UIRecipePicker recipePicker;
}

public class UIPowerGeneratorWindow : ManualBehaviour
{
    public PlanetFactory factory;
    public int generatorId;
    public Text fuelText2;
    public Image fuelIcon2;
    public Player player { get { return GameMain.mainPlayer; } }

    // The game's own fuel display: the fuel item and its count.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        if (factory == null) return;
        PowerGeneratorComponent gen = factory.powerSystem.genPool[generatorId];
        fuelIcon2.sprite = LDB.items.Select(gen.fuelId)?.iconSprite;
        fuelText2.text = gen.fuelCount.ToString();
    }

    /// <summary>
    /// Empty here, so a click moves no fuel, unlike the game's fuel button.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFuelButtonClick() { }
}

public class UIAssemblerWindow : ManualBehaviour
{
    public PlanetFactory factory;
    public int assemblerId;
    public UIStorageGrid servingBox;
    public RectTransform windowTrans;
    public Player player { get { return GameMain.mainPlayer; } }

    // The game's own serving slot: its count.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        if (factory == null) return;
        servingBox.numTexts[0].enabled = true;
        servingBox.numTexts[0].text = factory.factorySystem.assemblerPool[assemblerId].served[0].ToString();
    }

    public void SyncServingStorage() { SyncServingStorage(ref factory.factorySystem.assemblerPool[assemblerId]); }

    // The game shows the recipe's input in the serving slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncServingStorage(ref AssemblerComponent assembler)
    {
        servingBox.iconIndexArray[0] = GameMain.iconSet.itemIconIndex[assembler.recipeExecuteData.requires[0]];
        servingBox.iconIndexBuffer.SetData(servingBox.iconIndexArray);
    }
}

public class UIStorageGrid : MonoBehaviour
{
    public uint[] iconIndexArray;
    public ComputeBuffer iconIndexBuffer;
    public Text[] numTexts;
    public Color numLackColor;

    /// <summary>
    /// Empty here: nothing moves from the player's hand into the grid, as it does in the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandPut(Player player, int count) { }
}

public class UIRecipePicker : ManualBehaviour
{
    public RectTransform pickerTrans;
    public UIButton typeButton1, typeButton2;
    public ERecipeType filter;
    public RecipeProto[] protoArray = new RecipeProto[120];
    public uint[] indexArray = new uint[120];
    public Material iconMat;

    // The game lists the unlocked recipes of its filter's type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen()
    {
        int count = 0;
        foreach (RecipeProto recipe in LDB.recipes.dataArray)
            if (count < protoArray.Length && (filter == ERecipeType.None || recipe.Type == filter) && GameMain.history.RecipeUnlocked(recipe.ID))
            {
                protoArray[count] = recipe;
                indexArray[count++] = GameMain.iconSet.recipeIconIndex[recipe.ID];
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnClose() { }
}

public struct CountInc
{
    public int count, inc;
}

public class BriefItems<T>
{
    public Dictionary<int, T> items = new Dictionary<int, T>();
}

public class EntityBriefInfo
{
    public BriefItems<int> resource = new BriefItems<int>();
    public BriefItems<CountInc> storage = new BriefItems<CountInc>();

    // The game's tip: an assembler's served inputs, a generator's fuel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBriefInfo(PlanetFactory _factory, int _entityId)
    {
        resource.items.Clear();
        storage.items.Clear();
        EntityData entity = _factory.entityPool[_entityId];
        if (entity.assemblerId > 0)
        {
            AssemblerComponent asm = _factory.factorySystem.assemblerPool[entity.assemblerId];
            for (int i = 0; i < asm.served.Length; i++) storage.items[asm.recipeExecuteData.requires[i]] = new CountInc { count = asm.served[i] };
        }
        if (entity.powerGenId > 0 && _factory.powerSystem.genPool[entity.powerGenId].fuelId > 0)
            resource.items[_factory.powerSystem.genPool[entity.powerGenId].fuelId] = _factory.powerSystem.genPool[entity.powerGenId].fuelCount;
    }
}

public class ItemBundle
{
    public Dictionary<int, int> items = new Dictionary<int, int>();
    public void Clear() { items.Clear(); }
    public void Alter(int itemId, int count) { items.TryGetValue(itemId, out int had); items[itemId] = had + count; }
}

public static class UIRealtimeTip
{
    public static string lastText;      // the tip on screen
    /// <summary>
    /// Ignores sound and delay and shows nothing; only the text is recorded, while the game pops
    /// the tip up on screen.
    /// </summary>
    public static void Popup(string text, bool sound, int delay) { lastText = text; }
}

public static class UIItemup
{
    /// <summary>
    /// Empty here: no pickup notice is shown, unlike in the game.
    /// </summary>
    public static void Up(int itemId, int count) { }
}

public class VFAudio
{
    /// <summary>
    /// Always returns null and plays nothing, while the game creates the sound and returns it.
    /// </summary>
    public static VFAudio Create(string name, Transform follow, Vector3 position, bool play, int group, int rand, long tick) { return null; }
}
