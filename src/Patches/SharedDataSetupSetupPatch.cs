/*
 * Applies registered shared content after the shared data setup's Setup method returns.
 */
using HarmonyLib;
using RomesteadContentFramework.Api;
using Shared.Data;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(SharedDataSetup), nameof(SharedDataSetup.Setup))]
internal static class SharedDataSetupSetupPatch
{
    private static void Postfix()
    {
        RomesteadContent.ApplySharedContent();
    }
}
