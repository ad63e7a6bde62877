/*
 * Checks startup: the log holds the framework's initialisation line and the early mod's
 * registration line. Every HarmonyPatch class in the framework assembly has its target method
 * patched under the plug-in GUID. The early item registered in EarlyMod.Load appears only after
 * SharedDataSetup runs.
 */
using System.Reflection;
using HarmonyLib;
using Shared.Data;
using Xunit;

namespace RomesteadContentFramework.Tests;

public sealed class StartTests : GameTests
{
    [Fact]
    public void LoaderStartsThePluginAndEveryPatchAppliesBeforeTheStages()
    {
        Assert.Contains("Romestead Content Framework initialized.", TestGame.LogText);
        Assert.Contains("[Early test mod] 注册物品 test:early_item", TestGame.LogText);
        var patchClasses = typeof(RomesteadContentFramework).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        // The number of patch classes is fixed at 17, so adding or removing a patch class changes
        // this number.
        Assert.Equal(17, patchClasses.Count);
        foreach (var patchClass in patchClasses)
        {
            var target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(patchClass));
            var method = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
            Assert.Contains(PluginInfo.PLUGIN_GUID, Harmony.GetPatchInfo(method).Owners);
        }

        Assert.True(TestGame.EarlyItemMissingBeforeStages);
        SharedDataSetup.Setup();
        Assert.NotNull(ItemDataBase.GetItemDataOrNull(EarlyMod.ItemId));
    }
}
