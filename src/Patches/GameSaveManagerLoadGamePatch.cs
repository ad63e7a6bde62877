/*
 * Reapplies registered server content after a saved game finishes loading, so the loaded state
 * includes the framework's additions.
 */
using CandideServer.Saving;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(GameSaveManager), nameof(GameSaveManager.LoadGame))]
internal static class GameSaveManagerLoadGamePatch
{
    private static void Postfix()
    {
        RomesteadContent.ApplyServerContent();
    }
}
