/*
 * Applies the framework's player recipe unlocks once the game has finished setting up a new game
 * state.
 */
using Candide.GameModels;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(GameState), nameof(GameState.SetupNewGameState))]
internal static class GameStateSetupNewGameStatePatch
{
    private static void Postfix()
    {
        RomesteadContent.ApplyPlayerRecipeUnlocks();
    }
}
