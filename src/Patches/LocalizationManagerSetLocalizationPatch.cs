/*
 * Reapplies the framework's localized text each time the game sets its localization, so registered
 * strings are present in the active language.
 */
using HarmonyLib;
using RomesteadContentFramework.Api;
using Shared.Text;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(LocalizationManager), nameof(LocalizationManager.SetLocalization))]
internal static class LocalizationManagerSetLocalizationPatch
{
    private static void Postfix()
    {
        RomesteadContent.ApplyLocalization();
    }
}
