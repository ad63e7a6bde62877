/*
 * Reapplies player recipe unlocks after the world flags controller syncs the full game state, so
 * unlocks reflect the synced flags.
 */
using Candide.GameModels.Controllers;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(WorldFlagsController), "SyncFullGameState")]
internal static class WorldFlagsControllerSyncFullGameStatePatch
{
    private static void Postfix()
    {
        RomesteadContent.ApplyPlayerRecipeUnlocks();
    }
}
