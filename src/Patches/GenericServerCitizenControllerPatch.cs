/*
 * Makes citizens working a framework-registered job count as having an active work order when the
 * game reports none, provided the job's current order names an actual recipe.
 */
using CandideServer;
using CandideServer.Citizens;
using CandideServer.Models.Citizen;
using HarmonyLib;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(GenericServerCitizenController), "HasActiveWorkOrder", new System.Type[] { typeof(CitizenSlotModel) })]
internal static class GenericServerCitizenControllerPatch
{
    private static void Postfix(CitizenSlotModel __0, ref bool __result)
    {
        // Only a false result is ever changed to true, and citizens with no associated job keep
        // the game's answer.
        if (__result || !__0.AssociatedJobId.HasValue)
            return;

        if (!ServerGameState.Jobs.TryGetValue(__0.AssociatedJobId.Value, out var job))
            return;

        if (!RomesteadContent.IsRegisteredJob(job.BaseId))
            return;

        string? recipeId = job.CurrentWorkOrder?.RecipeId;
        // A missing or empty recipe id, or the constructing or repairing pseudo-recipes, leaves
        // the result false.
        if (string.IsNullOrEmpty(recipeId) || recipeId == "recipe:constructing" || recipeId == "recipe:repairing")
            return;

        __result = true;
    }
}
