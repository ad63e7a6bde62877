/*
 * Applies the framework's server-side shared content after the server's shared data setup routine
 * completes.
 */
using CandideServer.Data.SharedDataSetups;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(SharedDataSetup), nameof(SharedDataSetup.SharedSetup))]
internal static class ServerSharedDataSetupPatch
{
    private static void Postfix()
    {
        RomesteadContent.ApplyServerSharedContent();
    }
}
