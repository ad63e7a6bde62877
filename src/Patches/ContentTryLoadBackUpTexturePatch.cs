/*
 * When the game's backup texture lookup returns null, a loose texture registered with the
 * framework for the same path is used instead. A texture the game found is kept.
 */
using CandideCreator.Shared;
using HarmonyLib;
using Microsoft.Xna.Framework.Graphics;
using RomesteadContentFramework.Api;

namespace RomesteadContentFramework.Patches;

[HarmonyPatch(typeof(Content), nameof(Content.TryLoadBackUpTexture))]
internal static class ContentTryLoadBackUpTexturePatch
{
    private static void Postfix(string path, ref Texture2D? __result)
    {
        if (__result != null)
            return;

        if (RomesteadContent.TryLoadRegisteredLooseTexture(path, out var texture))
            __result = texture;
    }
}
