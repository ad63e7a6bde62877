/*
 * Extends the set of recipe ids the local player sees at crafting stations with every unlocked
 * framework recipe whose required station matches. The game's result set is filled in place, and
 * HashSet.Add ignores ids that are already present.
 */
using System.Collections.Generic;
using Candide.GameModels.Managers;
using HarmonyLib;
using RomesteadContentFramework.Api;
using Shared.Data;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(ItemRecipeManager), nameof(ItemRecipeManager.GetLocalPlayerRecipesForStation))]
internal static class ItemRecipeManagerGetLocalPlayerRecipesForStationPatch
{
    private static void Postfix(HashSet<string> list, string[] stationIds)
    {
        IReadOnlyList<ItemRecipe> unlockedRecipes = RomesteadContent.Recipes.GetUnlocked();
        for (int i = 0; i < unlockedRecipes.Count; i++)
        {
            ItemRecipe recipe = unlockedRecipes[i];
            if (recipe == null || !MatchesStation(recipe, stationIds))
                continue;

            list.Add(recipe.Id);
        }
    }

    private static bool MatchesStation(ItemRecipe recipe, string[] stationIds)
    {
        // With no station ids, only recipes that need no station match, meaning
        // RequiredCraftingStation is null, empty or whitespace.
        if (stationIds == null)
            return string.IsNullOrWhiteSpace(recipe.RequiredCraftingStation);

        for (int i = 0; i < stationIds.Length; i++)
        {
            // The comparison is exact and case-sensitive, and one matching id is enough. For
            // example, stations {"a","b"} match a recipe requiring "b".
            if (stationIds[i] == recipe.RequiredCraftingStation)
                return true;
        }

        return false;
    }
}
