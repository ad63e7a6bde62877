/*
 * Applies registered server content after server data setup runs. The same call also follows
 * saved-game loads.
 */
using CandideServer.Data.ServerDataSetups;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(ServerDataSetup), nameof(ServerDataSetup.Setup))]
internal static class ServerDataSetupPatch
{
    private static void Postfix()
    {
        RomesteadContent.ApplyServerContent();
    }
}
