/*
 * Tests standard building types registered with RomesteadContent.Buildings.RegisterStandardType:
 * timed item production into the output inventory, storage inventory creation, and lifecycle
 * callbacks run by StandardBuildingController. They also cover per-building mod state through
 * StandardBuildingContext and worker-job progress. Place builds a BuildingSimulationModel, creates
 * its controller through the registered type's CreateController and adds it to
 * ServerGameState.Buildings. It then calls OnNewlyCreated or OnLoaded. NewDay advances
 * TimeServerSystem.Day and calls TownServerSystem.OnNewDay, which drives production and the
 * OnNewDay callbacks; Amount totals an inventory's slots.
 */
using CandideServer;
using CandideServer.Data.DataObjects.Buildings;
using CandideServer.Data.DataObjects.Jobs;
using CandideServer.Models.Buildings;
using CandideServer.Models.WorkOrders;
using CandideServer.ServerControllers;
using CandideServer.ServerSystems;
using CandideServer.SimulationModels;
using CandideServer.Simulations;
using RomesteadContentFramework.Api;
using RomesteadContentFramework.Runtime;
using Shared.Data;
using Shared.Data.DataModels;
using Shared.Messages;
using Shared.Models.Buildings;
using Shared.Models.Construction;
using Shared.Models.Conversions;
using Shared.Models.Items;
using Xunit;

namespace RomesteadContentFramework.Tests;

public sealed class StandardBuildingTests : GameTests
{
    [Fact]
    public void AStandardBuildingProducesOnTheScheduledDaysIntoItsOutputInventory()
    {
        RomesteadContent.Items.Register("test:flour", "Flour", item => item.MaxStackSize = 50);
        RomesteadContent.Buildings.RegisterStandardType("test:mill", "Mill", options =>
        {
            // With these arguments the test expects 2 flour per run on the first new day after
            // creation and then every third day, that is days 1, 4 and 7.
            options.ProduceItemEveryDays("test:flour", 2, 3, 1);
            options.CreateStorageInventory(ItemFlag.Food);
        });
        TestGame.RunServerStages();
        Assert.True(BuildingTypeDataBase.DataMap.ContainsKey("test:mill"));

        var mill = Place("test:mill");
        // Place already called OnNewlyCreated once, so this second call must not create another
        // inventory.
        var inventoryCount = ServerGameState.Inventories.Count;
        mill.Controller!.OnNewlyCreated();
        Assert.Equal(inventoryCount, ServerGameState.Inventories.Count);
        // The filter passed to CreateStorageInventory ends up on the storage inventory.
        Assert.Equal(ItemFlag.Food, ServerGameState.Inventories[mill.InstanceModel.StorageInventoryId!.Value].FilteredItemFlags);
        var amounts = new List<int>();
        for (var day = 1; day <= 7; day++)
        {
            NewDay();
            // A second OnNewDay within the same day adds nothing, so production goes by the day
            // number and not by the number of calls.
            TownServerSystem.OnNewDay();
            amounts.Add(Amount(mill.InstanceModel.OutputInventoryId));
        }

        // Trace: 2 on day 1, unchanged on days 2 and 3, 4 on day 4, unchanged on days 5 and 6, 6
        // on day 7.
        Assert.Equal(new[] { 2, 2, 2, 4, 4, 4, 6 }, amounts);
    }

    [Fact]
    public void ALoadedBuildingWithNoCreationDayProducesOnceItsDelayHasPassed()
    {
        RomesteadContent.Items.Register("test:honey", "Honey", item => item.MaxStackSize = 50);
        RomesteadContent.Buildings.RegisterStandardType("test:hive", "Hive", options => options.ProduceItemDaily("test:honey", 2));
        TestGame.RunServerStages();
        // Loaded rather than created, so the building has no recorded creation day.
        var hive = Place("test:hive", loaded: true);
        // The output inventory is made through the game's own call with the Resource creation
        // type, and Amount reads it back through OutputInventoryId.
        BuildingsSController.CreateBuildingInventory(hive.InstanceModel, new CreateNewInventoryMessage { NewId = Guid.NewGuid(), InventorySize = 4 }, IOInventoryCreationType.Resource);

        var amounts = new List<int>();
        for (var day = 1; day <= 3; day++)
        {
            NewDay();
            amounts.Add(Amount(hive.InstanceModel.OutputInventoryId));
        }

        // The first new day yields nothing and each later day yields 2, giving 0, 2, 4.
        Assert.Equal(new[] { 0, 2, 4 }, amounts);
    }

    [Fact]
    public void AMissingItemWarnsOnceAndTheOtherProductionsStillRun()
    {
        RomesteadContent.Items.Register("test:wheat", "Wheat", item => item.MaxStackSize = 50);
        RomesteadContent.Buildings.RegisterStandardType("test:farm", "Farm", options =>
        {
            // This item is never registered, so that production should warn and be skipped.
            options.ProduceItemDaily("test:ghost_item");
            options.ProduceItemDaily("test:wheat", 3);
        });
        TestGame.RunServerStages();
        var farm = Place("test:farm");

        var log = TestGame.Logged(() =>
        {
            NewDay();
            NewDay();
        });

        // Over two days the missing-item warning appears on exactly one log line.
        Assert.Single(log.Split('\n'), line => line.Contains("cannot produce missing item 'test:ghost_item'"));
        // Wheat still produced 3 on each of the two days, giving 6.
        Assert.Equal(6, Amount(farm.InstanceModel.OutputInventoryId));
    }

    [Fact]
    public void CallbacksRunAtTheGamesCallsAndAThrowingOneIsLoggedWithItsSource()
    {
        var calls = new List<string>();
        RomesteadContent.Buildings.RegisterStandardType("test:well", "Well", options =>
        {
            options.CreateOutputInventory();
            options.OnCreated = context => calls.Add("created");
            options.OnLoaded = context => calls.Add("loaded");
            options.OnNewDay = context => calls.Add("day " + context.Day);
            options.OnUpgraded = upgrade => calls.Add($"upgraded {upgrade.UpgradeConstruction.Id} {upgrade.UpgradedBuildingData.Id}");
            options.OnRemoved = context => throw new InvalidOperationException("bucket lost");
        });
        TestGame.RunServerStages();

        var well = Place("test:well");
        // Place already ran OnNewlyCreated, so the calls recorded are "created" and then "loaded".
        well.Controller!.OnLoaded();
        NewDay();
        // The upgrade object passed to OnUpgraded carries the construction and building data given
        // here.
        well.Controller.OnUpgraded(new ConstructionModel { Id = "test:well_2" }, new BuildingData { Id = "test:well_building_2" });
        // The OnRemoved exception is logged, not rethrown; had it escaped, Logged would rethrow it
        // and fail the test.
        var log = TestGame.Logged(well.Controller.OnBuildingRemove);

        Assert.Equal(new[] { "created", "loaded", "day " + TimeServerSystem.Day, "upgraded test:well_2 test:well_building_2" }, calls);
        // The log is expected to name "Early test mod", the plug-in name EarlyMod declares in
        // TestGame.
        Assert.Contains("Standard building 'test:well' OnRemoved callback failed: bucket lost Source: Early test mod.", log);
    }

    [Fact]
    public void TheContextKeepsModStateApartAndReadsTheGamesState()
    {
        RomesteadContent.StandardBuildingContext? context = null;
        RomesteadContent.Buildings.RegisterStandardType("test:shed", "Shed", options =>
        {
            options.CreateStorageInventory();
            options.OnCreated = created => context = created;
        });
        TestGame.RunServerStages();
        // The construction carries UpgradeLevel 2, which the context reads through the building's
        // ConstructionId.
        ConstructionDataBase.DataMap["stock:shed_site_2"] = new ConstructionModel { Id = "stock:shed_site_2", UpgradeLevel = 2 };
        var shed = Place("test:shed", "stock:shed_site_2");
        // A snapshot of the game's parameters, used to prove that mod state neither overwrites
        // them nor leaves traces.
        var before = new Dictionary<string, string>(shed.InstanceModel.Parameters!);

        // Even under the key created_day, mod state must leave every earlier parameter value
        // unchanged.
        context!.SetState("created_day", "999");
        Assert.Equal("999", context.GetState("created_day"));
        // GetState returns the given fallback when the key is absent.
        Assert.Equal("none", context.GetState("missing", "none"));
        Assert.All(before, pair => Assert.Equal(pair.Value, shed.InstanceModel.Parameters![pair.Key]));
        // RemoveState returns true because the key existed; afterwards GetState with no fallback
        // returns null.
        Assert.True(context.RemoveState("created_day"));
        Assert.Null(context.GetState("created_day"));
        Assert.Equal(before, shed.InstanceModel.Parameters);

        Assert.Equal((2, TimeServerSystem.Day), (context.UpgradeLevel, context.Day));
        Assert.NotNull(context.StorageInventory);
        // This type asked for storage only, so there is no output inventory and TryAddOutputItem
        // returns false.
        Assert.Null(context.OutputInventory);
        Assert.False(context.TryAddOutputItem("test:flour", 1));
    }

    [Fact]
    public void TimedProductionAndWorkerJobsAreRefusedTogetherAndAnUnregisteredTypeWarnsOnce()
    {
        // Mixing timed production with worker jobs throws in either order of the two calls.
        Assert.Throws<InvalidOperationException>(() => RomesteadContent.Buildings.RegisterStandardType("test:both", "Both", options =>
        {
            options.ProduceItemDaily("test:wheat");
            options.UseWorkerJobs();
        }));
        Assert.Throws<InvalidOperationException>(() => RomesteadContent.Buildings.RegisterStandardType("test:both", "Both", options =>
        {
            options.UseWorkerJobs();
            options.ProduceItemDaily("test:wheat");
        }));

        // A building whose type id has no registered standard behavior.
        var orphan = new BuildingSimulationModel { InstanceModel = new BuildingInstanceModel { Id = Guid.NewGuid(), BuildingTypeId = "test:removed_mod_type" } };
        var log = TestGame.Logged(() =>
        {
            var controller = new StandardBuildingController(orphan);
            controller.OnNewlyCreated();
            // Two calls log the missing-behavior warning only once and leave no output inventory.
            controller.OnNewlyCreated();
        });

        Assert.Single(log.Split('\n'), line => line.Contains("Cannot run missing standard building behavior 'test:removed_mod_type'."));
        Assert.Null(orphan.InstanceModel.OutputInventoryId);
    }

    [Fact]
    public void WorkersProgressOrdersAndAFinishedRecipeOrderDeliversItsOutput()
    {
        RomesteadContent.Items.Register("test:plank", "Plank", item => item.MaxStackSize = 10);
        // The first argument is the job tick rate; the trace below gives 2 progress and 0.25
        // quality per update of 1.
        RomesteadContent.Buildings.RegisterStandardType("test:sawmill", "Sawmill", options => options.UseWorkerJobs(2f, 0.25f));
        TestGame.RunServerStages();
        var sawmill = Place("test:sawmill");
        var controller = (StandardBuildingController)sawmill.Controller!;
        // OnLoaded must reset the tick rate to the registered 2, overwriting this 9.
        controller.JobTickRate = 9;
        controller.OnLoaded();
        Assert.Equal(2f, controller.JobTickRate);

        var order = new WorkOrderModel { RecipeId = "recipe:plank", RequiredProgress = 5, Output = { Type = WorkOrderType.Recipe, ItemId = "test:plank", Amount = 1 } };
        var job = new JobModel { Id = Guid.NewGuid(), BaseId = "test:sawyer", BuildingId = sawmill.InstanceModel.Id, Worker = new CitizenModel(), CurrentWorkOrder = order };
        // The job points at the sawmill through BuildingId and is added to ServerGameState.Jobs,
        // where the controller finds it.
        ServerGameState.Jobs[job.Id] = job;
        controller.Update(1);
        controller.Update(1);
        // Two updates: progress 2 + 2 = 4 and quality 0.25 + 0.25 = 0.5, still short of 5, so
        // nothing is output.
        Assert.Equal((4f, 0.5f, 0), (order.CurrentProgress, order.Quality, Amount(sawmill.InstanceModel.OutputInventoryId)));
        controller.Update(1);
        // The third update reaches 6, which is at least 5, so the order finishes, its progress
        // resets to 0 and one plank is delivered.
        Assert.Equal((0f, 1), (order.CurrentProgress, Amount(sawmill.InstanceModel.OutputInventoryId)));

        // Research output is not handled, so finishing the order at progress 5 logs a warning.
        order.Output.Type = WorkOrderType.Research;
        order.CurrentProgress = 5;
        var log = TestGame.Logged(() => controller.Update(1));
        Assert.Contains("Standard worker building 'test:sawmill' cannot finish work-order output type 'Research'.", log);
    }

    /// <summary>
    /// The type must be registered with CreateController set; loaded chooses OnLoaded, otherwise
    /// OnNewlyCreated runs.
    /// </summary>
    private static BuildingSimulationModel Place(string buildingTypeId, string? constructionId = null, bool loaded = false)
    {
        var building = new BuildingSimulationModel
        {
            InstanceModel = new BuildingInstanceModel { Id = Guid.NewGuid(), BuildingTypeId = buildingTypeId, ConstructionId = constructionId }
        };
        building.Controller = BuildingTypeDataBase.DataMap[buildingTypeId].CreateController!(building);
        ServerGameState.Buildings[building.InstanceModel.Id] = building;
        if (loaded)
            building.Controller.OnLoaded();
        else
            building.Controller.OnNewlyCreated();
        return building;
    }

    /// <summary>
    /// TownServerSystem.OnNewDay runs after the day number advances, so production sees the new
    /// day.
    /// </summary>
    private static void NewDay()
    {
        TimeServerSystem.Day++;
        TownServerSystem.OnNewDay();
    }

    /// <summary>
    /// Empty slots count as 0; the inventory id must be set and present in
    /// ServerGameState.Inventories.
    /// </summary>
    private static int Amount(Guid? inventoryId)
        => ServerGameState.Inventories[inventoryId!.Value].Slots.Sum(slot => slot?.Amount ?? 0);
}
