/*
 * Tests that item recipes registered through RomesteadContent.Recipes reach the player's list in
 * GameState.ItemRecipes, that lock and unlock calls report what changed, and that world-flag
 * conditions re-evaluate when WorldFlagsController receives flags. They also test station
 * filtering and where work recipes land in job groups. Each test registers content first and then
 * runs the game's stages, either all server stages or just SetupNewGameState, before asserting.
 * The private helpers build bare ItemRecipe objects and read back a sorted subset of the player's
 * recipe ids.
 */
using Candide.GameModels;
using Candide.GameModels.Controllers;
using Candide.GameModels.Managers;
using CandideServer;
using CandideServer.Database;
using RomesteadContentFramework.Api;
using Shared.Data;
using Shared.Data.DataModels;
using Shared.Models.Crafting;
using Shared.Text;
using Xunit;

namespace RomesteadContentFramework.Tests;

/// <summary>
/// Deriving from GameTests makes the constructor start the plug-in and EarlyMod once per test run,
/// before any test registers content.
/// </summary>
public sealed class RecipeTests : GameTests
{
    [Fact]
    public void UnlockedRecipesReachThePlayersListOnANewGame()
    {
        // Registered with default options, so porridge counts as unlocked by default; pie opts out
        // through UnlockedByDefault.
        RomesteadContent.Recipes.Register(Recipe("test:porridge"));
        RomesteadContent.Recipes.Register(Recipe("test:pie"), options => options.UnlockedByDefault = false);
        TestGame.RunServerStages();

        var recipes = GameState.ItemRecipes!.Recipes;
        // Assert.Same requires the player's entry to be the very instance the recipe database
        // returns, and Assert.Single requires it to appear exactly once.
        Assert.Same(ItemRecipeDataBase.GetItemRecipeOrNull("test:porridge"), Assert.Single(recipes, recipe => recipe.Id == "test:porridge"));
        Assert.DoesNotContain(recipes, recipe => recipe.Id == "test:pie");
        // A recipe placed in the list directly, not through the framework, must survive
        // RefreshUnlocks, and the refresh must not add porridge a second time.
        var stock = Recipe("stock:soup");
        recipes.Add(stock);
        RomesteadContent.Recipes.RefreshUnlocks();
        Assert.Contains(stock, recipes);
        Assert.Single(recipes, recipe => recipe.Id == "test:porridge");
    }

    [Fact]
    public void UnlockAndLockSayWhatChangedAndUpdateThePlayersListAtOnce()
    {
        RomesteadContent.Recipes.Register(Recipe("test:bread"));
        // The bool overload with false locks by default, matching UnlockedByDefault = false.
        RomesteadContent.Recipes.Register(Recipe("test:cake"), false);
        GameState.SetupNewGameState();

        // Unlock returns true only when the state changes, so the repeated call on the already
        // unlocked cake returns false.
        Assert.True(RomesteadContent.Recipes.Unlock("test:cake"));
        Assert.False(RomesteadContent.Recipes.Unlock("test:cake"));
        Assert.Contains(GameState.ItemRecipes!.Recipes, recipe => recipe.Id == "test:cake");
        // LockMany counts only recipes it actually locked: bread and cake give 2, while the
        // unknown id is logged and not counted.
        var log = TestGame.Logged(() => Assert.Equal(2, RomesteadContent.Recipes.LockMany("test:bread", "test:cake", "test:unknown")));
        Assert.Contains("Cannot lock missing recipe 'test:unknown'.", log);
        Assert.DoesNotContain(GameState.ItemRecipes.Recipes, recipe => recipe.Id is "test:bread" or "test:cake");
        Assert.False(RomesteadContent.Recipes.IsUnlocked("test:bread"));
        // The duplicate id is counted once: the first call unlocks cake and the second changes
        // nothing, giving 1.
        Assert.Equal(1, RomesteadContent.Recipes.UnlockMany("test:cake", "test:cake"));
        Assert.Contains(RomesteadContent.Recipes.GetUnlocked(), recipe => recipe.Id == "test:cake");
        Assert.DoesNotContain(RomesteadContent.Recipes.GetUnlocked(), recipe => recipe.Id == "test:bread");
        Assert.False(RomesteadContent.Recipes.Lock("test:unknown"));

        // With the player's list emptied, RefreshUnlocks still restores cake, so the explicit
        // unlock is kept apart from the list itself.
        GameState.ItemRecipes.Recipes.Clear();
        RomesteadContent.Recipes.RefreshUnlocks();
        Assert.Contains(GameState.ItemRecipes.Recipes, recipe => recipe.Id == "test:cake");
    }

    [Fact]
    public void WorldFlagConditionsUnlockThroughTheGamesSyncAndAnExplicitLockComesFirst()
    {
        // Each flag condition adds a way to unlock; test:default stays unlocked by default even
        // though its flag is never set.
        RomesteadContent.Recipes.Register(Recipe("test:flag"), options => { options.UnlockedByDefault = false; options.UnlockWhenWorldFlag("test:met_smith"); });
        RomesteadContent.Recipes.Register(Recipe("test:int"), options => { options.UnlockedByDefault = false; options.UnlockWhenWorldFlagIntAtLeast("test:level", 3); });
        RomesteadContent.Recipes.Register(Recipe("test:equals"), options => { options.UnlockedByDefault = false; options.UnlockWhenWorldFlagIntEquals("test:level", 2); });
        RomesteadContent.Recipes.Register(Recipe("test:float"), options => { options.UnlockedByDefault = false; options.UnlockWhenWorldFlagFloatAtLeast("test:heat", 1.5f); });
        RomesteadContent.Recipes.Register(Recipe("test:default"), options => options.UnlockWhenWorldFlag("test:never"));
        GameState.SetupNewGameState();
        var controller = new WorldFlagsController();

        // With met_smith = 1 and level = 2, flag and equals pass, int (needs at least 3) fails and
        // float fails because heat is absent.
        controller.OnFullGameState(new Dictionary<string, string> { ["test:met_smith"] = "1", ["test:level"] = "2" });
        // PlayerRecipes sorts the ids, so the expected arrays are in sorted order rather than
        // registration order.
        Assert.Equal(new[] { "test:default", "test:equals", "test:flag" }, PlayerRecipes("test:flag", "test:int", "test:equals", "test:float", "test:default"));
        // Heat 1.5 meets the at-least-1.5 bound inclusively, and level 3 passes int but makes
        // equals (needs exactly 2) fail, so equals leaves the list again.
        controller.OnWorldFlagChanged("test:heat", "1.5");
        controller.OnWorldFlagChanged("test:level", "3");
        Assert.Equal(new[] { "test:default", "test:flag", "test:float", "test:int" }, PlayerRecipes("test:flag", "test:int", "test:equals", "test:float", "test:default"));

        // An explicit lock wins over a condition that still holds, since met_smith remains set.
        RomesteadContent.Recipes.Lock("test:flag");
        Assert.False(RomesteadContent.Recipes.IsUnlocked("test:flag"));
        Assert.DoesNotContain("test:flag", PlayerRecipes("test:flag"));
    }

    [Fact]
    public void AThrowingConditionWarnsAndCountsAsFalse()
    {
        RomesteadContent.Recipes.Register(Recipe("test:cursed"), options =>
        {
            options.UnlockedByDefault = false;
            // This condition always throws; the test expects a logged warning and the condition
            // treated as false.
            options.UnlockWhen(() => throw new InvalidOperationException("boom"));
            options.UnlockWhen(() => GameState.WorldFlags?.ContainsKey("test:blessed") == true);
        });
        GameState.SetupNewGameState();

        // At this point the blessed flag is absent, so with the throwing condition counted as
        // false the recipe stays locked.
        var log = TestGame.Logged(() => Assert.False(RomesteadContent.Recipes.IsUnlocked("test:cursed")));
        Assert.Contains("Recipe unlock condition for 'test:cursed' failed: boom", log);
        // Setting the flag re-evaluates the conditions, and the second condition alone is enough
        // to unlock despite the first still throwing.
        new WorldFlagsController().OnWorldFlagChanged("test:blessed", "1");
        Assert.Equal(new[] { "test:cursed" }, PlayerRecipes("test:cursed"));
        RomesteadContent.Recipes.Unlock("test:cursed");
    }

    [Fact]
    public void ACraftingStationListsTheUnlockedRecipesMadeThere()
    {
        RomesteadContent.Recipes.Register(Recipe("test:stew", "test:pot"));
        RomesteadContent.Recipes.Register(Recipe("test:roast", "test:spit"));
        RomesteadContent.Recipes.Register(Recipe("test:salad"));
        // Same station as stew but locked, so the station lookup must leave it out.
        RomesteadContent.Recipes.Register(Recipe("test:locked_stew", "test:pot"), false);
        TestGame.RunServerStages();
        // The player's list is emptied, yet the station lookup below must still find the unlocked
        // recipes.
        GameState.ItemRecipes!.Recipes.Clear();

        var atPot = new HashSet<string>();
        // A recipe matches when its required station is any of the given ones; test:grill has no
        // recipe and adds nothing.
        ItemRecipeManager.GetLocalPlayerRecipesForStation(atPot, new[] { "test:pot", "test:grill" });
        var anywhere = new HashSet<string>();
        // A null station list yields only recipes with no required station: salad is included and
        // stew is not.
        ItemRecipeManager.GetLocalPlayerRecipesForStation(anywhere, null);

        Assert.Contains("test:stew", atPot);
        Assert.DoesNotContain("test:roast", atPot);
        Assert.DoesNotContain("test:salad", atPot);
        Assert.DoesNotContain("test:locked_stew", atPot);
        Assert.Contains("test:salad", anywhere);
        Assert.DoesNotContain("test:stew", anywhere);
    }

    [Fact]
    public void WorkRecipesReachTheirTableTheirJobGroupsAndTheirJobs()
    {
        // One upgrade step of 5 is enough to give the job a level-2 recipe group.
        RomesteadContent.Jobs.Register(new JobData { Id = "test:smith", MaxLevelUpgradeSteps = new[] { 5 } }, "Smith");
        RomesteadContent.WorkRecipes.Register(new WorkRecipeModel { Id = "test:nails" }, "Nails", "Makes nails.");
        // test:nobody is not a registered job, so that unlock should log a warning instead of
        // throwing.
        RomesteadContent.WorkRecipes.Register(new WorkRecipeModel { Id = "test:horseshoe" }, options =>
        {
            options.LevelRequirement = 2;
            options.UnlockForJob("test:smith");
            options.UnlockForJob("test:nobody");
            options.AddToJobGroup("test:smith", 2);
        });
        // The server stages run inside Logged so that the warning for the unknown job can be
        // checked.
        var log = TestGame.Logged(TestGame.RunServerStages);

        // Name holds a string key built as id plus "*work_recipe:name", and the description text
        // is stored under the matching description key.
        Assert.Equal("test:nails*work_recipe:name", WorkRecipeDataBase.DataMap["test:nails"].Name);
        Assert.Equal("Makes nails.", StringDefinitions.Strings["test:nails*work_recipe:description"].Text);
        Assert.Equal(2, WorkRecipeDataBase.DataMap["test:horseshoe"].LevelRequirement);
        // Group ids join the job id and the level, so smith level 2 gives "test:smith:2".
        Assert.Equal(new[] { "test:horseshoe" }, WorkRecipeGroupDataBase.GetRecipesOrNull("test:smith:2")!.RecipeIds);
        // Work-recipe unlocks are kept as (job id, recipe id) pairs.
        Assert.Contains(("test:smith", "test:horseshoe"), ServerRunState.UnlockedWorkRecipes);
        Assert.Contains("Cannot unlock work recipe 'test:horseshoe' for job 'test:nobody'", log);
        // A negative level requirement is rejected when the recipe is registered, not later during
        // the stages.
        Assert.Throws<ArgumentOutOfRangeException>(() => RomesteadContent.WorkRecipes.Register(new WorkRecipeModel { Id = "test:bad" }, options => options.LevelRequirement = -1));
    }

    [Fact]
    public void AJobGroupHoldsEachRecipeOnceAtItsPlacementThroughEveryPass()
    {
        // Seeds an existing group holding a and b so that the placements have anchors to use.
        WorkRecipeGroupDataBase.DataMap["test:miller:1"] = new WorkRecipeGroupData { Id = "test:miller:1", RecipeIds = new[] { "a", "b" } };
        RegisterInGroup("test:first", RomesteadContent.WorkRecipePlacement.Start);
        RegisterInGroup("test:after_a", RomesteadContent.WorkRecipePlacement.After("a"));
        RegisterInGroup("test:before_b", RomesteadContent.WorkRecipePlacement.Before("b"));
        RegisterInGroup("test:last", null);
        // The anchor is not in the group, so the recipe is expected to go to the end, after
        // test:last.
        RegisterInGroup("test:lost_anchor", RomesteadContent.WorkRecipePlacement.After("test:not_there"));
        // Running the stages twice checks that a second pass neither duplicates entries nor
        // changes their order.
        TestGame.RunServerStages();
        TestGame.RunServerStages();

        Assert.Equal(
            new[] { "test:first", "a", "test:after_a", "test:before_b", "b", "test:last", "test:lost_anchor" },
            WorkRecipeGroupDataBase.GetRecipesOrNull("test:miller:1")!.RecipeIds);
    }

    /// <summary>
    /// Every recipe goes into miller level 1, that is, the group test:miller:1 seeded in the test;
    /// a null placement means the end of the group.
    /// </summary>
    private static void RegisterInGroup(string id, RomesteadContent.WorkRecipePlacement? placement)
        => RomesteadContent.WorkRecipes.Register(new WorkRecipeModel { Id = id }, options => options.AddToJobGroup("test:miller", 1, placement));

    /// <summary>
    /// A null station means the recipe needs no crafting station.
    /// </summary>
    private static ItemRecipe Recipe(string id, string? station = null) => new() { Id = id, RequiredCraftingStation = station };

    /// <summary>
    /// Keeps only the requested ids, in sorted order, so assertions don't depend on list order;
    /// duplicates would show up twice.
    /// </summary>
    private static string[] PlayerRecipes(params string[] ids)
        => GameState.ItemRecipes!.Recipes.Select(recipe => recipe.Id).Where(ids.Contains).Order().ToArray();
}
