/*
 * Runs after the game's client data setup finishes, so content registered with the framework is
 * applied on top of the client data.
 */
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(Candide.Data.ClientDataSetup), nameof(Candide.Data.ClientDataSetup.SetupClientData))]
internal static class ClientDataSetupPatch
{
    private static void Postfix()
    {
        RomesteadContent.ApplyClientContent();
    }
}
