using System.Collections.Generic;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;

namespace TrashStation
{
    // A single row instead of two, and the sorting buttons hidden.
    internal static class Picker
    {
        private const float Cell = 46f;
        private const float MinWidth = 330f;

        // The building's own recipe type, and a recipe it makes.
        private const ERecipeType ConverterType = Plugin.RecipeType;
        private const int RecipeId = Plugin.FirstOutputRecipe;

        // What the game authored in one layout, for the other to return to.
        private static Vector2 pickerSize, contentSize, contentPos;
        private static bool saved;

        /// <summary>
        /// Matches either on the picker's own filter field or, for CommonAPI pickers, on whether
        /// the current filter accepts the building's recipe.
        /// </summary>
        private static bool ForConverter(UIRecipePicker picker)
        {
            if (Traverse.Create(picker).Field<ERecipeType>("filter").Value == ConverterType) return true;
            var filter = UIRecipePickerExtension.currentFilter;
            var probe = LDB.recipes.Select(RecipeId);
            return filter != null && probe != null && filter(probe);
        }

        // The arrays are the game's own cached source; they are rewritten here.
        [HarmonyPostfix, HarmonyPatch(typeof(UIRecipePicker), nameof(UIRecipePicker._OnOpen))]
        [HarmonyAfter("bug.dsp.oreenrichment")]
        private static void Open(UIRecipePicker __instance)
        {
            // Restoring first undoes any earlier change even if close was skipped, so the sizes
            // saved below are the authored ones.
            Restore(__instance);
            if (!ForConverter(__instance)) return;

            var content = __instance.transform.Find("content") as RectTransform;
            var space = content?.parent as RectTransform;
            if (content == null || space == null) return;

            var traverse = Traverse.Create(__instance);
            var protos = traverse.Field<RecipeProto[]>("protoArray").Value;
            var indices = traverse.Field<uint[]>("indexArray").Value;
            if (protos == null || indices == null) return;

            // Slots beyond count stay null and zero. Recipes past the array length are dropped.
            System.Array.Clear(protos, 0, protos.Length);
            System.Array.Clear(indices, 0, indices.Length);
            int count = 0;
            foreach (var recipe in Plugin.OutputRecipes)
                if (count < protos.Length && GameMain.history.RecipeUnlocked(recipe.ID))
                {
                    protos[count] = recipe;
                    indices[count] = GameMain.iconSet.recipeIconIndex[recipe.ID];
                    count++;
                }

            // The icon shader reads the grid layout from the picker's material.
            int columns = Mathf.Max(1, count);
            var iconMat = traverse.Field<Material>("iconMat").Value;
            iconMat?.SetVector("_Grid", new Vector4(columns, 1, 0.04f, 0.04f));

            // The snapshot is taken before any resize below.
            saved = true;
            pickerSize = __instance.pickerTrans.sizeDelta;
            contentSize = content.sizeDelta;
            contentPos = content.anchoredPosition;

            // CommonAPI adds its own tab buttons to the picker; they go with the category buttons.
            float below = __instance.typeButton1 != null
                ? Mathf.Max(0f, Top(__instance.typeButton1.transform as RectTransform, space) - Top(content, space)) : 0f;
            foreach (var extra in __instance.pickerTrans.GetComponentsInChildren<UITabButton>())
                Hide(extra.gameObject);
            Hide(__instance.typeButton1?.gameObject);
            Hide(__instance.typeButton2?.gameObject);

            // The value below is how far the tab row sat above the content. The content moves up
            // by that amount and the picker loses that height.
            content.sizeDelta = new Vector2(columns * Cell, Cell);
            content.anchoredPosition = contentPos + new Vector2(0, below);
            // With content authored 460 wide, a picker 500 wide and three columns, the width is
            // 500 - (460 - 138) = 178, raised to MinWidth 330. Height drops by the removed rows,
            // contentSize.y - 46.
            __instance.pickerTrans.sizeDelta = new Vector2(
                Mathf.Max(MinWidth, pickerSize.x - (contentSize.x - columns * Cell)),
                pickerSize.y - below - (contentSize.y - Cell));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIRecipePicker), nameof(UIRecipePicker._OnClose))]
        private static void Close(UIRecipePicker __instance) => Restore(__instance);

        // Records hidden here only, so nothing a user hid themselves comes back.
        private static readonly List<GameObject> hidden = new List<GameObject>();

        private static void Restore(UIRecipePicker picker)
        {
            // Unity's null check skips objects destroyed since they were hidden.
            foreach (var gameObject in hidden)
                if (gameObject != null) gameObject.SetActive(true);

            hidden.Clear();

            // One snapshot serves all pickers. Only a layout changed by Open is put back, and only
            // once.
            if (!saved) return;
            saved = false;
            picker.pickerTrans.sizeDelta = pickerSize;
            if (!(picker.transform.Find("content") is RectTransform content)) return;
            content.sizeDelta = contentSize;
            content.anchoredPosition = contentPos;
        }

        // Only active objects are hidden and recorded, so Restore cannot unhide
        // anything the player, or another mod, chose to hide.
        private static void Hide(GameObject go)
        {
            if (go == null || !go.activeSelf) return;
            go.SetActive(false);
            hidden.Add(go);
        }

        private static float Top(RectTransform rt, RectTransform space)
        {
            if (rt == null) return 0f;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return space.InverseTransformPoint(corners[1]).y; // top-left in local space
        }
    }
}
