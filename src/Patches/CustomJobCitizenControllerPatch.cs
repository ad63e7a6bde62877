/*
 * Gives jobs registered with the framework a generic server citizen controller when the game's own
 * lookup returns null for that job id. A controller the game provides always takes precedence.
 */
using CandideServer.Citizens.Base;
using CandideServer.Citizens;
using CandideServer.Database;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(CitizenControllerDataBase), nameof(CitizenControllerDataBase.GetControllerOrNullForJob), new System.Type[] { typeof(string) })]
internal static class CustomJobCitizenControllerPatch
{
    // __0 binds the lookup's single string argument, the job id, by position.
    private static void Postfix(string __0, ref AbstractCitizenController? __result)
    {
        if (__result != null)
            return;

        if (RomesteadContent.IsRegisteredJob(__0))
            __result = new GenericServerCitizenController();
    }
}
