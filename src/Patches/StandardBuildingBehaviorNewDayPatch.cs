/*
 * Runs the framework's daily handling for standard buildings after the town server system
 * processes each new day.
 */
using CandideServer.Simulations;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(TownServerSystem), nameof(TownServerSystem.OnNewDay))]
internal static class StandardBuildingBehaviorNewDayPatch
{
    private static void Postfix()
    {
        RomesteadContent.HandleStandardBuildingNewDay();
    }
}
