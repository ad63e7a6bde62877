/*
 * Reapplies player recipe unlocks after each single world flag change is synchronised, just as the
 * full-state sync does.
 */
using Candide.GameModels.Controllers;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(WorldFlagsController), "SynchWorldFlagChanged")]
internal static class WorldFlagsControllerSynchWorldFlagChangedPatch
{
    private static void Postfix()
    {
        RomesteadContent.ApplyPlayerRecipeUnlocks();
    }
}
