/*
 * Checks that content registered through RomesteadContent reaches the game's data tables with
 * generated string keys, defaults and without duplicates. Each test registers content and then
 * calls TestGame.RunServerStages, often twice, to show that repeating the loading stages neither
 * duplicates nor loses entries. Texts are looked up in StringDefinitions.Strings under keys built
 * from the id, an asterisk and a kind suffix such as item:name. Invalid registrations are expected
 * to throw. References to a missing shop, drop table or construction are expected only to log a
 * warning, which TestGame.Logged captures as a string.
 */
using CandideServer;
using CandideServer.Citizens;
using CandideServer.Data.DataObjects.Jobs;
using CandideServer.Database;
using CandideServer.Models.Citizen;
using CandideServer.Models.WorkOrders;
using CandideServer.Saving;
using Microsoft.Xna.Framework;
using RomesteadContentFramework.Api;
using Shared.Data;
using Shared.Data.DataModels;
using Shared.Data.Decorations;
using Shared.Data.Furniture;
using Shared.Models.Construction;
using Shared.Models.Crafting;
using Shared.Models.DropTables;
using Shared.Models.Shops;
using Shared.Text;
using Xunit;

namespace RomesteadContentFramework.Tests;

public sealed class ContentTableTests : GameTests
{
    [Fact]
    public void LocalizationIsWrittenAgainWhenTheGameSetsItsLanguage()
    {
        // The text is registered before any language is set, so it is in the table straight away.
        RomesteadContent.Localization.Register("test:hello", "Hello");
        Assert.Equal("Hello", StringDefinitions.Strings["test:hello"].Text);

        // SetLocalization clears StringDefinitions.Strings, so the next assertion passes only if
        // registered texts are written into the table again afterwards.
        LocalizationManager.SetLocalization("de");

        Assert.Equal("Hello", StringDefinitions.Strings["test:hello"].Text);
    }

    [Fact]
    public void ItemsReachTheItemTableWithDefaultsAndStrings()
    {
        TestGame.RunServerStages();
        // The callback sets MaxStackSize to 0, and the tombstone also asks for 0, yet both are
        // expected to end as 1.
        RomesteadContent.Items.Register("test:apple", "Apple", "A red apple.", item => item.MaxStackSize = 0);
        RomesteadContent.Items.Register("test:pear", "Pear", item => item.Icon = "pear");
        RomesteadContent.Items.RegisterTombstone("test:gone", "Gone item", maxStackSize: 0);

        // The Description field is expected to hold the string key, not the text; the text itself
        // is checked in the string table below.
        var apple = ItemDataBase.GetItemDataOrNull("test:apple")!;
        // The icon is expected to default to "sam" because this callback sets none.
        Assert.Equal(("test:apple*item:description", 1, "sam"), (apple.Description, apple.MaxStackSize, apple.Icon));
        Assert.Equal("Apple", StringDefinitions.Strings["test:apple*item:name"].Text);
        Assert.Equal("A red apple.", StringDefinitions.Strings["test:apple*item:description"].Text);
        Assert.Equal("pear", ItemDataBase.GetItemDataOrNull("test:pear")!.Icon);
        // Pear is registered without a description, so its Description is expected to stay null
        // instead of getting a key.
        Assert.Null(ItemDataBase.GetItemDataOrNull("test:pear")!.Description);
        Assert.Equal(1, ItemDataBase.GetItemDataOrNull("test:gone")!.MaxStackSize);
        // EarlyMod's item is expected to keep its own stack size of 5.
        Assert.Equal(5, ItemDataBase.GetItemDataOrNull(EarlyMod.ItemId)!.MaxStackSize);
    }

    [Fact]
    public void ItemRegisteredAgainIsReplacedAndARenamingCallbackIsRefused()
    {
        TestGame.RunServerStages();
        // The same id is registered twice; the second callback is expected to replace the first,
        // so the table ends with 20 rather than 10 after the stages rerun.
        RomesteadContent.Items.Register("test:plum", "Plum", item => item.MaxStackSize = 10);
        RomesteadContent.Items.Register("test:plum", "Plum", item => item.MaxStackSize = 20);
        TestGame.RunServerStages();
        Assert.Equal(20, ItemDataBase.GetItemDataOrNull("test:plum")!.MaxStackSize);

        try
        {
            // A callback that changes item.Id is expected to be refused with
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => RomesteadContent.Items.Register("test:plum", "Plum", item => item.Id = "test:other"));
        }
        finally
        {
            // Re-registers test:plum with an empty callback whether or not the assertion passed,
            // so a valid registration stays behind for later stage runs.
            RomesteadContent.Items.Register("test:plum", "Plum", item => { });
        }
    }

    [Fact]
    public void JobsGetNameKeysAndTheGenericControllerCountsTheirRecipeOrdersAsWork()
    {
        // A job with no MaxLevelUpgradeSteps is refused with ArgumentException at registration
        // time, before any stage runs.
        Assert.Throws<ArgumentException>(() => RomesteadContent.Jobs.Register(new JobData { Id = "test:idle" }, "Idle"));
        RomesteadContent.Jobs.Register(new JobData { Id = "test:baker", MaxLevelUpgradeSteps = new[] { 10 } }, "Baker", "Bakerin");
        TestGame.RunServerStages();

        var job = JobDataBase.DataMap["test:baker"];
        // The masculine name key ends in job:name and the feminine key adds :feminine; the icon
        // defaults to "sam".
        Assert.Equal(("test:baker*job:name", "test:baker*job:name:feminine", "sam"), (job.MName, job.FName, job.Icon));
        Assert.Equal("Bakerin", StringDefinitions.Strings["test:baker*job:name:feminine"].Text);
        // The job is also expected in JobsPartOfCitizenGeneration, as the same instance that is in
        // DataMap.
        Assert.Same(job, JobDataBase.JobsPartOfCitizenGeneration["test:baker"]);
        Assert.IsType<GenericServerCitizenController>(CitizenControllerDataBase.GetControllerOrNullForJob("test:baker"));
        // A job id that was never registered gets no controller.
        Assert.Null(CitizenControllerDataBase.GetControllerOrNullForJob("test:unknown_job"));

        var controller = new GenericServerCitizenController();
        // IsWorking is true only when the slot's job has a registered base id and a current work
        // order with a recipe. A null recipe or a stock job id such as stock:farmer both give
        // false.
        Assert.True(controller.IsWorking(SlotWithJob("test:baker", "recipe:bread")));
        Assert.False(controller.IsWorking(SlotWithJob("test:baker", null)));
        Assert.False(controller.IsWorking(SlotWithJob("stock:farmer", "recipe:bread")));
    }

    [Fact]
    public void ShopsGetTheirItemsOnceAndAMissingShopOnlyWarns()
    {
        // Seeds a stock shop directly into the table so the test can check that an added item is
        // appended to the items the shop already has.
        ShopDataBase.ShopDataMap["stock:general"] = new Shop { Id = "stock:general", ItemIds = new[] { "stock:bread" } };
        RomesteadContent.Shops.Register(new Shop { Id = "test:shop" });
        RomesteadContent.Shops.AddItem("test:shop", "test:apple");
        RomesteadContent.Shops.AddItem("stock:general", "test:apple");
        // Two stage runs, so each added item has to appear once rather than once per run.
        TestGame.RunServerStages();
        TestGame.RunServerStages();

        Assert.Equal(new[] { "test:apple" }, ShopDataBase.GetShopOrNull("test:shop")!.ItemIds);
        // The stock item stays first and the added item follows it.
        Assert.Equal(new[] { "stock:bread", "test:apple" }, ShopDataBase.GetShopOrNull("stock:general")!.ItemIds);
        // Adding to a shop that does not exist only logs a warning; no exception is expected to
        // escape Logged.
        var log = TestGame.Logged(() => RomesteadContent.Shops.AddItem("test:no_shop", "test:apple"));
        Assert.Contains("Cannot add item 'test:apple' to missing shop 'test:no_shop'.", log);
    }

    [Fact]
    public void DropTablesGetAnAddedItemOnceHoweverOftenTheStageRuns()
    {
        var model = new DropTableModel();
        model.DropTableItemSpawns.Add(new DropTableItemSpawnModel { ItemId = "test:bone", SpawnChance = 0.5f, MinAmount = 1, MaxAmount = 2 });
        RomesteadContent.Drops.Register("test:wolf", model);
        TestGame.RunServerStages();
        // Fang is added twice with chances 0.25 and 0.2504. The second counts as the same drop, so
        // a difference of 0.0004 lies within the tolerance, while the next test keeps 0.25 and
        // 0.252 apart.
        RomesteadContent.Drops.AddItem("test:wolf", new DropTableItemSpawnModel { ItemId = "test:fang", SpawnChance = 0.25f, MinAmount = 1, MaxAmount = 1 });
        RomesteadContent.Drops.AddItem("test:wolf", new DropTableItemSpawnModel { ItemId = "test:fang", SpawnChance = 0.2504f, MinAmount = 1, MaxAmount = 1 });
        TestGame.RunServerStages();

        var drops = ServerDropTablesDataBase.GetDropTableItemListOrNull("test:wolf")!.DropTable._itemDrops;
        // Bone comes from the registered model and fang is kept once, even after two stage runs.
        Assert.Equal(new[] { "test:bone", "test:fang" }, drops.Select(drop => drop.ItemId));
        // A missing drop table only logs a warning.
        var log = TestGame.Logged(() => RomesteadContent.Drops.AddItem("test:no_table", new DropTableItemSpawnModel { ItemId = "test:fang" }));
        Assert.Contains("Cannot add item 'test:fang' to missing drop table 'test:no_table'.", log);
    }

    [Fact]
    public void DropsMatchByChanceWithinToleranceAndSlottedDropsOnlyWithinTheirSlot()
    {
        var model = new DropTableModel();
        // The model already holds a slotted gem in slot 1 with chance 0.25.
        model.DropTableItemSpawns.Add(new DropTableItemSpawnModel { ItemId = "test:gem", SpawnChance = 0.25f, IsSlotted = true, SlotIndex = 1 });
        RomesteadContent.Drops.Register("test:chest", model);
        RomesteadContent.Drops.AddItem("test:chest", new DropTableItemSpawnModel { ItemId = "test:coin", SpawnChance = 0.25f });
        RomesteadContent.Drops.AddItem("test:chest", new DropTableItemSpawnModel { ItemId = "test:coin", SpawnChance = 0.252f });
        // The same gem is added to slot 1 with a very different chance of 0.9. Slot 1 is still
        // expected to hold a single drop, so a slotted drop is matched within its slot.
        RomesteadContent.Drops.AddItem("test:chest", new DropTableItemSpawnModel { ItemId = "test:gem", SpawnChance = 0.9f, IsSlotted = true, SlotIndex = 1 });
        // The same gem in slot 2 is a different slot, so it is expected to be added there.
        RomesteadContent.Drops.AddItem("test:chest", new DropTableItemSpawnModel { ItemId = "test:gem", SpawnChance = 0.25f, IsSlotted = true, SlotIndex = 2 });
        TestGame.RunServerStages();

        var table = ServerDropTablesDataBase.GetDropTableItemListOrNull("test:chest")!.DropTable;
        // Both coins are kept because 0.25 and 0.252 differ by 0.002, which is outside the
        // tolerance.
        Assert.Equal(new[] { 0.25f, 0.252f }, table._itemDrops.Select(drop => drop.Chance));
        Assert.Single(table._dropTableSlots[1].ItemDrops);
        Assert.Single(table._dropTableSlots[2].ItemDrops);
    }

    [Fact]
    public void BuildingsAndConstructionsReachTheirTablesAndDefaultUnlocksTheRunningGame()
    {
        RomesteadContent.Buildings.RegisterType(new BuildingTypeData { Id = "test:bakery_type" }, "Bakery type");
        RomesteadContent.Buildings.RegisterBuilding(new BuildingData { Id = "test:bakery", BuildingTypeId = "test:bakery_type" });
        RomesteadContent.Buildings.RegisterConstruction(Construction("test:bakery_site"), "Bakery", "Bakes bread.");
        // UnlockedByDefault = false keeps this construction out of
        // ServerRunState.UnlockedConstructionRecipes.
        RomesteadContent.Buildings.RegisterConstruction(Construction("test:locked_site"), options => options.UnlockedByDefault = false);
        // Registered with unlocking turned off, then unlocked explicitly, so it is expected in the
        // unlocked set anyway.
        RomesteadContent.Buildings.RegisterConstruction(Construction("test:late_site"), "Late", null, false);
        RomesteadContent.Buildings.UnlockConstruction("test:late_site");
        RomesteadContent.Jobs.Register(new JobData { Id = "test:oven_tender", MaxLevelUpgradeSteps = new[] { 5 } }, "Oven tender");
        // UnlockForJob pairs the recipe with the job, and that pair is checked in
        // UnlockedWorkRecipes after a save is loaded.
        RomesteadContent.WorkRecipes.Register(new WorkRecipeModel { Id = "test:bun" }, options => options.UnlockForJob("test:oven_tender"));
        var log = TestGame.Logged(() =>
        {
            // Unlocking a construction that is never registered is expected to log a warning when
            // the stages run, not to throw.
            RomesteadContent.Buildings.UnlockConstruction("test:missing_site");
            TestGame.RunServerStages();
        });
        // Withdraws the unlock request, so a later stage run no longer logs anything about
        // test:missing_site.
        RomesteadContent.Buildings.LockConstruction("test:missing_site");

        // The building type's Name is expected to hold its generated key, ending in
        // building_type:name.
        Assert.Equal("test:bakery_type*building_type:name", BuildingTypeDataBase.DataMap["test:bakery_type"].Name);
        Assert.Equal("test:bakery_type", BuildingDataBase.BuildingDataMap["test:bakery"].BuildingTypeId);
        var site = ConstructionDataBase.GetConstructionOrNull("test:bakery_site")!;
        Assert.Equal(("test:bakery_site*construction:name", "test:bakery_site*construction:description"), (site.Name, site.Description));
        Assert.Equal("Bakes bread.", StringDefinitions.Strings["test:bakery_site*construction:description"].Text);
        Assert.Contains("test:bakery_site", ServerRunState.UnlockedConstructionRecipes);
        Assert.DoesNotContain("test:locked_site", ServerRunState.UnlockedConstructionRecipes);
        Assert.Contains("test:late_site", ServerRunState.UnlockedConstructionRecipes);
        Assert.Contains("Cannot unlock missing construction 'test:missing_site'.", log);
        Assert.DoesNotContain("test:missing_site", TestGame.Logged(TestGame.RunServerStages));

        // After a save is loaded, the default-unlocked construction and the job's recipe pair are
        // expected in run state again.
        GameSaveManager.LoadGame("save");
        Assert.Contains("test:bakery_site", ServerRunState.UnlockedConstructionRecipes);
        Assert.Contains(("test:oven_tender", "test:bun"), ServerRunState.UnlockedWorkRecipes);
    }

    [Fact]
    public void ConstructionsWithoutSpaceOrSpawnedIdAreRefusedAndAnUpgradeIsListedOnce()
    {
        // The construction has no ConstructionSpaceInfo, so it is refused even though it has a
        // SpawnedId.
        Assert.Throws<ArgumentException>(() => RomesteadContent.Buildings.RegisterConstruction(new ConstructionModel { Id = "test:nowhere", SpawnedId = "x" }));
        var noSpawn = Construction("test:no_spawn");
        noSpawn.SpawnedId = null;
        // This construction has a space but a null SpawnedId, so it is refused as well.
        Assert.Throws<ArgumentException>(() => RomesteadContent.Buildings.RegisterConstruction(noSpawn));

        var upgrade = Construction("test:bakery_site_2");
        upgrade.UpgradeForId = "test:bakery_site_1";
        RomesteadContent.Buildings.RegisterConstruction(upgrade);
        TestGame.RunServerStages();
        // The upgrade is registered again after a stage run, and a second run follows.
        RomesteadContent.Buildings.RegisterConstruction(upgrade);
        TestGame.RunServerStages();

        // The upgrade is expected once under its UpgradeForId key, as the same registered
        // instance.
        Assert.Same(upgrade, Assert.Single(ConstructionDataBase.UpgradeMap["test:bakery_site_1"]));
    }

    [Fact]
    public void BuildingCatalogEntriesReachTheirTablesAndGameEntriesAreLeftAlone()
    {
        var stockStation = new CraftingStationData { Id = "stock:oven" };
        // Puts a stock crafting station in the table first, so registering the same id later meets
        // an entry that already exists.
        CraftingStationDataBase.DataMap["stock:oven"] = stockStation;
        RomesteadContent.Buildings.RegisterConstructionGroup(new ConstructionsGroupData { Id = "test:group", ConstructionIds = Array.Empty<string>() });
        RomesteadContent.Buildings.RegisterConstructionResource(new ConstructionResourceDataModel { Id = "test:clay" }, "Clay", "Wet earth.");
        RomesteadContent.Buildings.RegisterCraftingStation(new CraftingStationData { Id = "test:kiln" }, "Kiln");
        RomesteadContent.Buildings.RegisterCraftingStation(new CraftingStationData { Id = "stock:oven" }, "Oven");
        RomesteadContent.Buildings.RegisterDecoration(new DecorationData { Id = "test:vase" });
        RomesteadContent.Buildings.RegisterFurniture(new FurnitureData { Id = "test:bench", Rotations = new[] { 0 } }, "Bench", "A seat.");
        TestGame.RunServerStages();
        // Only the second stage run is logged, so the warning checked below comes from a repeated
        // run.
        var log = TestGame.Logged(TestGame.RunServerStages);

        Assert.True(ConstructionsGroupDataBase.ConstructionsGroupDataMap.ContainsKey("test:group"));
        Assert.True(ConstructionResourcesDataBase.DataMap.ContainsKey("test:clay"));
        Assert.Equal("Wet earth.", StringDefinitions.Strings["test:clay*resource:description"].Text);
        Assert.True(CraftingStationDataBase.DataMap.ContainsKey("test:kiln"));
        Assert.Equal("Kiln", StringDefinitions.Strings["test:kiln*crafting_station:name"].Text);
        Assert.True(DecorationsDataBase.DecorationDataMap.ContainsKey("test:vase"));
        // Furniture keeps its description key in DescriptionKey, with the suffix
        // furniture:description.
        Assert.Equal("test:bench*furniture:description", FurnitureDataBase.DataMap["test:bench"].DescriptionKey);
        Assert.Equal("Bench", StringDefinitions.Strings["test:bench*furniture:name"].Text);
        // The original stock instance is expected to stay, and the registration with the same id
        // only logs a warning.
        Assert.Same(stockStation, CraftingStationDataBase.DataMap["stock:oven"]);
        Assert.Contains("Cannot register crafting station 'stock:oven' because that id already exists.", log);
        // Furniture registered by the mod raises no warning when the stages rerun.
        Assert.DoesNotContain("furniture 'test:bench'", log);
    }

    /// <summary>
    /// Builds a construction that passes registration, with a SpawnedId made from the id and one
    /// 2×2 space area. Tests remove one of these parts to reach each refusal.
    /// </summary>
    private static ConstructionModel Construction(string id) => new()
    {
        Id = id,
        SpawnedId = id + ":building",
        ConstructionSpaceInfo = new ConstructionSpaceInfo { Areas = new[] { new Rectangle(0, 0, 2, 2) } }
    };

    /// <summary>
    /// Stores a job under a fresh Guid in ServerGameState.Jobs and returns a slot that refers to it
    /// only by that Guid, so the controller has to look the job up in the shared state.
    /// </summary>
    private static CitizenSlotModel SlotWithJob(string jobId, string? recipeId)
    {
        var job = new JobModel { Id = Guid.NewGuid(), BaseId = jobId, CurrentWorkOrder = new WorkOrderModel { RecipeId = recipeId } };
        ServerGameState.Jobs[job.Id] = job;
        return new CitizenSlotModel { AssociatedJobId = job.Id };
    }
}
