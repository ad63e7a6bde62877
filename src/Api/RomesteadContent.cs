/*
 * Collects mod content in static dictionaries guarded by one lock and copies it into the game's
 * static databases once the matching readiness flag is set. The content covers items, strings,
 * spells, buildings, maps, recipes, jobs, shops, drop tables, icons and VFX. Each public registry
 * stores a registration and, if its content phase has already begun, calls the matching Apply
 * method at once. ApplySharedContent, ApplyServerSharedContent, ApplyServerContent and
 * ApplyClientContent set those flags and run a fixed list of Apply steps. Most Apply passes record
 * the ids they inserted, so a later pass removes its own earlier entry and re-adds it rather than
 * reporting a clash. Standard building hooks, the custom spell types and the map loading hooks
 * read the same registrations at run time.
 */
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using BepInEx;
using Candide;
using Candide.Combat;
using Candide.Database;
using Candide.Database.Doodad;
using Candide.Graphics.VFX;
using CandideCreator.Shared.Graphics;
using CandideCreator.Shared.Helpers;
using CandideCreator.Shared.Models;
using CandideCreator.Shared.Models.VFX;
using CandideCreator.Shared.Serialization;
using CandideCreator.Shared.Tiled;
using CandideServer;
using CandideServer.Data.DataModels;
using CandideServer.Data.ServerDataSetups;
using CandideServer.DataSystem;
using CandideServer.Database;
using CandideServer.Entities;
using CandideServer.Models.Spells;
using CandideServer.ServerControllers;
using CandideServer.ServerManagers;
using CandideServer.ServerSystems;
using CandideServer.SimulationModels;
using CandideServer.World;
using CandideServer.World.Generation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RomesteadContentFramework.Runtime;
using Shared.Collision;
using Shared.Combat.Projectiles;
using Shared.Combat.Spells;
using Shared.Combat.Spells.Casting;
using Shared.Combat.Spells.Parameters;
using Shared.Data;
using Shared.Data.DataModels;
using Shared.Data.Decorations;
using Shared.Data.Furniture;
using Shared.Entity.Components;
using Shared.Helpers;
using Shared.Models.Buildings;
using Shared.Models.Construction;
using Shared.Models.Crafting;
using Shared.Models.DropTables;
using Shared.Models.Items;
using Shared.Models.Shops;
using Shared.Models.Spells;
using Shared.Text;
using Shared.World;

namespace RomesteadContentFramework.Api;

public static class RomesteadContent
{
    /// <summary>
    /// These keys live in a building instance's Parameters dictionary. The two day keys hold
    /// invariant-culture integers. User state from StandardBuildingContext is stored under the
    /// prefix plus the caller's key, so a user key "count" becomes
    /// "romestead_content_framework:state:count" and cannot collide with the day keys.
    /// </summary>
    private const string StandardCreatedDayStateKey = "romestead_content_framework:standard:created_day";
    private const string StandardLastDayStateKey = "romestead_content_framework:standard:last_day";
    private const string StandardUserStatePrefix = "romestead_content_framework:state:";
    /// <summary>
    /// Slot counts passed to CreateBuildingInventory when a standard building first needs its
    /// storage inventory (24 slots) or its output inventory (18 slots).
    /// </summary>
    private const int StandardStorageInventorySize = 24;
    private const int StandardOutputInventorySize = 18;
    /// <summary>
    /// Localization keys given as the NameId of the storage and output inventories that
    /// EnsureStandardInventories creates.
    /// </summary>
    private const string StandardStorageInventoryNameKey = "Object_Storage";
    private const string StandardOutputInventoryNameKey = "Buildings_Output";
    /// <summary>
    /// Keys already reported by WarnStandardOnce. A key is added on its first warning, so later
    /// calls with the same key log nothing for the rest of the process.
    /// </summary>
    private static readonly HashSet<string> StandardBehaviorWarnings = new(StringComparer.Ordinal);
    /// <summary>
    /// One lock guards every registration dictionary, Applied set, string table and readiness flag
    /// below. Methods ending in Locked expect the caller to already hold it. C# lock is reentrant,
    /// so an Apply method that calls another lock-taking method on the same thread does not
    /// deadlock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Registrations are keyed by id. The registries assign with the indexer, so registering the
    /// same id again replaces the earlier entry, and the next Apply pass uses the newer one.
    /// </summary>
    private static readonly Dictionary<string, ItemRegistration> ItemRegistrations = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a localization key to its text. ApplyLocalization copies all of it into
    /// StringDefinitions.Strings, overwriting any existing entry with the same key, including game
    /// keys.
    /// </summary>
    private static readonly Dictionary<string, string> Strings = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, SpellRegistration> SpellRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, BuildingTypeRegistration> BuildingTypeRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, StandardBuildingBehaviorRegistration> StandardBuildingBehaviors = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, BuildingRegistration> BuildingRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ConstructionRegistration> ConstructionRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ConstructionGroupRegistration> ConstructionGroupRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ConstructionResourceRegistration> ConstructionResourceRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, CraftingStationRegistration> CraftingStationRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, DecorationRegistration> DecorationRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, FurnitureRegistration> FurnitureRegistrations = new(StringComparer.Ordinal);
    /// <summary>
    /// Map ids are stored after NormalizeMapId and compared case-insensitively, so "Maps\Farm.cmx"
    /// and "maps/farm" address the same registration.
    /// </summary>
    private static readonly Dictionary<string, MapRegistration> MapRegistrations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Construction ids that ApplyConstructionUnlocks adds to the server's unlocked construction
    /// recipes. RegisterConstruction and UnlockConstruction add ids here, and LockConstruction
    /// removes them.
    /// </summary>
    private static readonly HashSet<string> DefaultUnlockedConstructionIds = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ItemRecipeRegistration> ItemRecipes = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, WorkRecipeRegistration> WorkRecipeRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, JobRegistration> JobRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, ShopRegistration> ShopRegistrations = new(StringComparer.Ordinal);
    /// <summary>
    /// Shop item additions are kept as an ordered list rather than a map, so each ApplyShops pass
    /// replays every addition. AddUnique stops a repeated addition from creating a second entry in
    /// the shop.
    /// </summary>
    private static readonly List<ShopItemRegistration> ShopItems = new();
    private static readonly Dictionary<string, DropTableRegistration> DropTables = new(StringComparer.Ordinal);
    /// <summary>
    /// Drop additions are replayed into their tables on every ApplyDropTables pass. AddDrop leaves
    /// a table unchanged when an equal drop is already present, so replaying does not multiply
    /// drops.
    /// </summary>
    private static readonly List<DropTableItemRegistration> DropTableItems = new();
    private static readonly Dictionary<string, IconRegistration> IconRegistrations = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, VfxRegistration> VfxRegistrations = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids this class has itself put into a game database. When a later pass finds an id here, it
    /// removes its own earlier entry and re-adds the current one. Where PrepareDatabaseId or
    /// ApplyFurnitureLocked check, an id found in a database but absent here belongs to other
    /// content and is reported as a clash.
    /// </summary>
    private static readonly HashSet<string> AppliedItemIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedSpellIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedBuildingTypeIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedBuildingIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedConstructionIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedConstructionGroupIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedConstructionResourceIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedCraftingStationIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedDecorationIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedFurnitureIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedMapIds = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> AppliedItemRecipeIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedWorkRecipeIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedJobIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedShopIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedDropTableIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedIconIds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> AppliedVfxIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Readiness flags, read and written under Sync. They are never cleared in this class.
    /// Registration calls read them to decide whether to apply at once or wait for the next phase
    /// entry point.
    /// </summary>
    private static bool SharedContentReady;
    private static bool WorkRecipeGroupsReady;
    private static bool ServerContentReady;
    private static bool ClientContentReady;
    private static bool ServerMapsReady;
    /// <summary>
    /// Game maps used in place of a registered or namespaced map that cannot be loaded.
    /// GetMissingMapFallback picks the interior path when the missing id contains "interior", and
    /// the exterior path otherwise.
    /// </summary>
    private const string MissingExteriorMapFallback = "maps/building_exteriors/leatherworker_1";
    private const string MissingInteriorMapFallback = "maps/interiors_new/leather_1";
    /// <summary>
    /// GetRegistrationSource compares against this assembly to skip stack frames that belong to
    /// this framework.
    /// </summary>
    private static readonly System.Reflection.Assembly FrameworkAssembly = typeof(RomesteadContent).Assembly;
    /// <summary>
    /// Missing map ids already reported, so each fallback substitution is logged only once per map
    /// name.
    /// </summary>
    private static readonly HashSet<string> MissingMapFallbackWarnings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Track custom doodad databases that this class loaded from a map's content root, kept
    /// separately for client and server. Each database path maps to the full .cdb file path and to
    /// the set of doodad GUIDs it held. A reload uses these to remove the previous load's doodads
    /// first.
    /// </summary>
    private static readonly Dictionary<string, string> ClientCustomDoodadDatabaseSources = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, HashSet<Guid>> ClientCustomDoodadDatabaseGuids = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> ServerCustomDoodadDatabaseSources = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, HashSet<Guid>> ServerCustomDoodadDatabaseGuids = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Public entry points for mods. Each registry stores data and triggers the matching Apply
    /// method when its phase is ready.
    /// </summary>
    public static ItemContentRegistry Items { get; } = new();
    public static LocalizationContentRegistry Localization { get; } = new();
    public static SpellContentRegistry Spells { get; } = new();
    public static BuildingContentRegistry Buildings { get; } = new();
    public static MapContentRegistry Maps { get; } = new();
    public static ItemRecipeContentRegistry Recipes { get; } = new();
    public static WorkRecipeContentRegistry WorkRecipes { get; } = new();
    public static JobContentRegistry Jobs { get; } = new();
    public static ShopContentRegistry Shops { get; } = new();
    public static DropTableContentRegistry Drops { get; } = new();
    public static IconContentRegistry Icons { get; } = new();
    public static VfxContentRegistry Vfx { get; } = new();

    /// <summary>
    /// Runs when a standard building is created. Inventories are made before OnCreated runs, so the
    /// callback already sees them. An unregistered type only produces the one-time warning and
    /// skips everything.
    /// </summary>
    internal static void StandardBuildingCreated(StandardBuildingController controller)
    {
        var registration = GetStandardBuildingBehavior(controller);
        if (registration == null)
            return;

        EnsureStandardInventories(controller.Building, registration);
        // Overwrite is false, so if a created-day value already exists, the building's production
        // schedule keeps its original start day.
        SetInternalDay(controller.Building.InstanceModel, StandardCreatedDayStateKey, TimeServerSystem.Day, false);
        InvokeStandardCallback(registration, "OnCreated", registration.Options.OnCreated, controller.Building);
    }

    /// <summary>
    /// Copies the registered tick rate onto the controller at load time. For types that do not use
    /// worker jobs, this is the options default of 0.5.
    /// </summary>
    internal static void StandardBuildingLoaded(StandardBuildingController controller)
    {
        var registration = GetStandardBuildingBehavior(controller);
        if (registration == null)
            return;

        controller.JobTickRate = registration.Options.WorkerJobTickRate;
        InvokeStandardCallback(registration, "OnLoaded", registration.Options.OnLoaded, controller.Building);
    }

    /// <summary>
    /// OnRemoved gets a context for the building being removed. A missing registration only
    /// produces the one-time warning from GetStandardBuildingBehavior.
    /// </summary>
    internal static void StandardBuildingRemoved(StandardBuildingController controller)
    {
        var registration = GetStandardBuildingBehavior(controller);
        if (registration != null)
            InvokeStandardCallback(registration, "OnRemoved", registration.Options.OnRemoved, controller.Building);
    }

    /// <summary>
    /// OnUpgraded takes a StandardBuildingUpgradeContext instead of a StandardBuildingContext, so
    /// it cannot go through InvokeStandardCallback. The same catch-and-log handling is repeated
    /// here, so an exception from the mod callback does not propagate to the caller.
    /// </summary>
    internal static void StandardBuildingUpgraded(
        StandardBuildingController controller,
        ConstructionModel upgradeConstruction,
        BuildingData upgradedBuildingData)
    {
        var registration = GetStandardBuildingBehavior(controller);
        if (registration == null || registration.Options.OnUpgraded == null)
            return;

        try
        {
            registration.Options.OnUpgraded(new StandardBuildingUpgradeContext(
                controller.Building, upgradeConstruction, upgradedBuildingData));
        }
        catch (Exception ex)
        {
            LogWarning(registration.Source,
                $"Standard building '{registration.Id}' OnUpgraded callback failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the building simulations into a list before iterating. A callback that adds or
    /// removes buildings during the day change then cannot alter the dictionary while it is being
    /// enumerated. Only buildings whose controller is a StandardBuildingController are handled.
    /// </summary>
    internal static void HandleStandardBuildingNewDay()
    {
        var simulations = new List<BuildingSimulationModel>(ServerGameState.Buildings.Values);
        for (var i = 0; i < simulations.Count; i++)
        {
            if (simulations[i].Controller is StandardBuildingController controller)
                HandleStandardBuildingNewDay(controller);
        }
    }

    /// <summary>
    /// Supplies the controller's worker settings. When the type is unregistered or uses another
    /// production mode, it returns false with 0.5 and -0.5, which match the option defaults; the
    /// false result marks the building as not a worker building.
    /// </summary>
    internal static bool TryGetStandardWorkerSettings(
        StandardBuildingController controller, out float jobTickRate, out float qualityModifier)
    {
        var registration = GetStandardBuildingBehavior(controller);
        if (registration == null ||
            registration.Options.ProductionMode != StandardBuildingProductionMode.WorkerJob)
        {
            jobTickRate = 0.5f;
            qualityModifier = -0.5f;
            return false;
        }

        jobTickRate = registration.Options.WorkerJobTickRate;
        qualityModifier = registration.Options.WorkerQualityModifier;
        return true;
    }

    /// <summary>
    /// Logs under the registering mod's name when a worker building receives a work order whose
    /// output type it cannot complete. Without a registration, no warning is logged here.
    /// </summary>
    internal static void WarnUnsupportedStandardWorkOrder(
        StandardBuildingController controller, string outputType)
    {
        var registration = GetStandardBuildingBehavior(controller);
        if (registration != null)
            LogWarning(registration.Source,
                $"Standard worker building '{registration.Id}' cannot finish work-order output type '{outputType}'.");
    }

    /// <summary>
    /// Daily step for one standard building. The last-day key makes it run once per day: a second
    /// call on the same day returns before any production or OnNewDay.
    /// </summary>
    private static void HandleStandardBuildingNewDay(StandardBuildingController controller)
    {
        var registration = GetStandardBuildingBehavior(controller);
        if (registration == null)
            return;

        var instance = controller.Building.InstanceModel;
        var day = TimeServerSystem.Day;
        // The fallback is int.MinValue, so a building that has never run a new day cannot match a
        // normal day count.
        if (GetInternalDay(instance, StandardLastDayStateKey, int.MinValue) == day)
            return;

        SetInternalDay(instance, StandardLastDayStateKey, day, true);
        // A building whose created-day key is missing gets today here, so its age is 0 on this
        // call. Without overwrite, an existing created day stays as it is.
        SetInternalDay(instance, StandardCreatedDayStateKey, day, false);
        // Read back after the set. The fallback of today only matters if the stored value cannot
        // be parsed as an integer.
        var createdDay = GetInternalDay(instance, StandardCreatedDayStateKey, day);
        var productions = registration.Options.Productions;
        // The mode test is part of the loop condition. For None or WorkerJob types the body never
        // runs, and only OnNewDay fires.
        for (var i = 0; registration.Options.ProductionMode == StandardBuildingProductionMode.AutomaticDaily && i < productions.Count; i++)
        {
            var production = productions[i];
            // Worked schedule: a building created on day 10 with FirstDayDelay 1 and EveryDays 3.
            // Day 10 is age 0, below the delay, so nothing is produced. Day 11 is age 1 and
            // produces, since (1-1)%3 == 0. Ages 2 and 3 are skipped, and age 4 on day 14 produces
            // again. With FirstDayDelay 0, age 0 itself would produce.
            var age = day - createdDay;
            if (age < production.FirstDayDelay || (age - production.FirstDayDelay) % production.EveryDays != 0)
                continue;

            // An item id missing from the item database is skipped. It is warned about once per
            // building type and item, rather than throwing every day.
            if (ItemDataBase.GetItemDataOrNull(production.ItemId) == null)
            {
                var warningKey = $"{registration.Id}:missing-item:{production.ItemId}";
                WarnStandardOnce(warningKey, $"Standard building '{registration.Id}' cannot produce missing item '{production.ItemId}'. Source: {registration.Source.DisplayName}.");
                continue;
            }

            // A fresh context is created for each production. The result of TryAddOutputItem is
            // ignored, so a failed add for that day is not retried later.
            var context = new StandardBuildingContext(controller.Building);
            context.TryAddOutputItem(production.ItemId, production.Amount);
        }

        // OnNewDay runs after production in every mode, so the callback already sees that day's
        // output.
        InvokeStandardCallback(registration, "OnNewDay", registration.Options.OnNewDay, controller.Building);
    }

    /// <summary>
    /// Fills a building's missing Input and Output logistics from its standard type's options; an
    /// explicit value on the BuildingData wins. This runs once, at building registration, so it
    /// only finds a registration if RegisterStandardType ran for that type before RegisterBuilding.
    /// </summary>
    private static void ApplyStandardBuildingDefaults(BuildingData building)
    {
        StandardBuildingBehaviorRegistration? registration;
        lock (Sync)
        {
            // Only the lookup is under the lock. The options read afterwards are the clone owned
            // by the registration.
            if (!StandardBuildingBehaviors.TryGetValue(building.BuildingTypeId, out registration))
                return;
        }

        if (!building.Input.HasValue && registration.Options.InputLogistics.HasValue)
            building.Input = registration.Options.InputLogistics;
        if (!building.Output.HasValue && registration.Options.OutputLogistics.HasValue)
            building.Output = registration.Options.OutputLogistics;
    }

    /// <summary>
    /// Looks up the behavior by the instance's building type id. An unknown type is warned about
    /// once per type id and returns null, and callers then skip their work.
    /// </summary>
    private static StandardBuildingBehaviorRegistration? GetStandardBuildingBehavior(StandardBuildingController controller)
    {
        StandardBuildingBehaviorRegistration? registration;
        lock (Sync)
        {
            StandardBuildingBehaviors.TryGetValue(controller.Building.InstanceModel.BuildingTypeId, out registration);
        }

        if (registration == null)
            WarnStandardOnce(controller.Building.InstanceModel.BuildingTypeId + ":missing-registration", $"Cannot run missing standard building behavior '{controller.Building.InstanceModel.BuildingTypeId}'.");
        return registration;
    }

    /// <summary>
    /// Creates each requested inventory only when the instance has no id for it yet, so a second
    /// call on an equipped building does nothing. Both creations share one try block: if storage
    /// creation throws, the output inventory is not attempted, and one warning naming the mod is
    /// logged.
    /// </summary>
    private static void EnsureStandardInventories(BuildingSimulationModel building, StandardBuildingBehaviorRegistration registration)
    {
        var options = registration.Options;
        try
        {
            if (options.HasStorageInventory && !building.InstanceModel.StorageInventoryId.HasValue)
            {
                // Storage inventories use the Storage inventory type, filtered by the flags given
                // to CreateStorageInventory. ItemFlag.None is the default filter.
                BuildingsSController.CreateBuildingInventory(
                    building.InstanceModel,
                    new Shared.Messages.CreateNewInventoryMessage
                    {
                        InventorySize = StandardStorageInventorySize,
                        InventoryType = Shared.Models.Items.InventoryType.Storage,
                        NewId = Guid.NewGuid(),
                        NameId = StandardStorageInventoryNameKey,
                        FilteredItemFlags = options.StorageItemFlags
                    },
                    IOInventoryCreationType.Storage);
            }

            if (options.HasOutputInventory && !building.InstanceModel.OutputInventoryId.HasValue)
            {
                // Output inventories use the Resource inventory type and the flags given to
                // CreateOutputInventory.
                BuildingsSController.CreateBuildingInventory(
                    building.InstanceModel,
                    new Shared.Messages.CreateNewInventoryMessage
                    {
                        InventorySize = StandardOutputInventorySize,
                        InventoryType = Shared.Models.Items.InventoryType.Resource,
                        NewId = Guid.NewGuid(),
                        NameId = StandardOutputInventoryNameKey,
                        FilteredItemFlags = options.OutputItemFlags
                    },
                    IOInventoryCreationType.Resource);
            }
        }
        catch (Exception ex)
        {
            LogWarning(registration.Source, $"Cannot create inventories for standard building '{registration.Id}': {ex.Message}");
        }
    }

    /// <summary>
    /// Shared wrapper for callbacks that take a StandardBuildingContext. A null callback does
    /// nothing. An exception is logged with the callback name and the registering mod instead of
    /// reaching the game.
    /// </summary>
    private static void InvokeStandardCallback(
        StandardBuildingBehaviorRegistration registration,
        string callbackName,
        Action<StandardBuildingContext>? callback,
        BuildingSimulationModel building)
    {
        if (callback == null)
            return;

        try
        {
            callback(new StandardBuildingContext(building));
        }
        catch (Exception ex)
        {
            LogWarning(registration.Source, $"Standard building '{registration.Id}' {callbackName} callback failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the Parameters dictionary on first write, so state and day keys can be stored on
    /// instances that had none.
    /// </summary>
    private static Dictionary<string, string> EnsureParameters(CandideServer.Models.Buildings.BuildingInstanceModel instance)
    {
        instance.Parameters ??= new Dictionary<string, string>();
        return instance.Parameters;
    }

    /// <summary>
    /// Reads an integer day stored as text. A missing dictionary, a missing key or an unparseable
    /// value all give the fallback. Parsing with the invariant culture means values such as "-3" or
    /// "12" read the same under any system locale.
    /// </summary>
    private static int GetInternalDay(CandideServer.Models.Buildings.BuildingInstanceModel instance, string key, int fallback)
    {
        return instance.Parameters != null && instance.Parameters.TryGetValue(key, out var value) &&
               int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var day)
            ? day : fallback;
    }

    /// <summary>
    /// Writes the day as invariant text. With overwrite false, an existing key is left untouched;
    /// that is how the created day is recorded only once.
    /// </summary>
    private static void SetInternalDay(CandideServer.Models.Buildings.BuildingInstanceModel instance, string key, int day, bool overwrite)
    {
        var parameters = EnsureParameters(instance);
        if (overwrite || !parameters.ContainsKey(key))
            parameters[key] = day.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The key check happens under the lock, but the log call comes after the lock is released, so
    /// this method does not log while holding Sync.
    /// </summary>
    private static void WarnStandardOnce(string key, string message)
    {
        lock (Sync)
        {
            if (!StandardBehaviorWarnings.Add(key))
                return;
        }

        LogWarning(message);
    }
    /// <summary>
    /// Applies the catalog content that checks for existing ids: construction groups, construction
    /// resources, crafting stations, decorations and furniture. The caller must hold Sync.
    /// </summary>
    private static void ApplyBuildingCatalogLocked()
    {
        ApplyConstructionGroupsLocked();
        ApplyConstructionResourcesLocked();
        ApplyCraftingStationsLocked();
        ApplyDecorationsLocked();
        ApplyFurnitureLocked();
    }

    /// <summary>
    /// For each group, an id applied earlier by this class is removed and re-added. An id owned by
    /// other content is skipped with a warning, and the game's entry is kept.
    /// </summary>
    private static void ApplyConstructionGroupsLocked()
    {
        foreach (var registration in ConstructionGroupRegistrations.Values)
        {
            var id = registration.Group.Id;
            if (!PrepareDatabaseId(id, AppliedConstructionGroupIds, ConstructionsGroupDataBase.ConstructionsGroupDataMap, "construction group"))
                continue;

            ConstructionsGroupDataBase.AddData(new List<ConstructionsGroupData> { registration.Group });
            AppliedConstructionGroupIds.Add(id);
        }
    }

    /// <summary>
    /// Same replace-or-skip rule as the construction groups, added through AddConstructionMaterials
    /// one resource at a time.
    /// </summary>
    private static void ApplyConstructionResourcesLocked()
    {
        foreach (var registration in ConstructionResourceRegistrations.Values)
        {
            var id = registration.Resource.Id;
            if (!PrepareDatabaseId(id, AppliedConstructionResourceIds, ConstructionResourcesDataBase.DataMap, "construction resource"))
                continue;

            ConstructionResourcesDataBase.AddConstructionMaterials(
                new List<ConstructionResourceDataModel> { registration.Resource });
            AppliedConstructionResourceIds.Add(id);
        }
    }

    private static void ApplyCraftingStationsLocked()
    {
        foreach (var registration in CraftingStationRegistrations.Values)
        {
            var id = registration.Station.Id;
            if (!PrepareDatabaseId(id, AppliedCraftingStationIds, CraftingStationDataBase.DataMap, "crafting station"))
                continue;

            CraftingStationDataBase.AddCraftingStations(new List<CraftingStationData> { registration.Station });
            AppliedCraftingStationIds.Add(id);
        }
    }

    private static void ApplyDecorationsLocked()
    {
        foreach (var registration in DecorationRegistrations.Values)
        {
            var id = registration.Decoration.Id;
            if (!PrepareDatabaseId(id, AppliedDecorationIds, DecorationsDataBase.DecorationDataMap, "decoration"))
                continue;

            DecorationsDataBase.AddData(new List<DecorationData> { registration.Decoration });
            AppliedDecorationIds.Add(id);
        }
    }

    /// <summary>
    /// Furniture follows a different rule: any existing entry is left in place. A warning is logged
    /// when the id belongs to other content, or when a different FurnitureData object is registered
    /// under an id already applied here. The object applied first stays in the database.
    /// </summary>
    private static void ApplyFurnitureLocked()
    {
        foreach (var registration in FurnitureRegistrations.Values)
        {
            var id = registration.Furniture.Id;
            if (FurnitureDataBase.DataMap.TryGetValue(id, out var existing))
            {
                if (!AppliedFurnitureIds.Contains(id) || !ReferenceEquals(existing, registration.Furniture))
                    LogWarning($"Cannot register furniture '{id}' because that id already exists.");
                continue;
            }

            FurnitureDataBase.AddData(new List<FurnitureData> { registration.Furniture });
            AppliedFurnitureIds.Add(id);
        }
    }

    /// <summary>
    /// Decides whether an id may be added. An id in appliedIds has its earlier entry removed from
    /// the database and returns true. An unknown id returns true. An id that exists but is not ours
    /// returns false after a warning. Example: applying "oak_table" twice removes and re-adds it on
    /// the second pass, while a game-owned "oak_table" is left alone.
    /// </summary>
    private static bool PrepareDatabaseId<T>(string id, HashSet<string> appliedIds, Dictionary<string, T> database, string contentName)
    {
        if (appliedIds.Contains(id))
        {
            database.Remove(id);
            return true;
        }

        if (database.ContainsKey(id))
        {
            LogWarning($"Cannot register {contentName} '{id}' because that id already exists.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each key builder appends "*kind:field" to the id, so "clay" becomes "clay*resource:name".
    /// The string must be stored and looked up under the same key format.
    /// </summary>
    private static string ConstructionResourceNameKey(string id)
    {
        return id + "*resource:name";
    }

    private static string ConstructionResourceDescriptionKey(string id)
    {
        return id + "*resource:description";
    }

    private static string CraftingStationNameKey(string id)
    {
        return id + "*crafting_station:name";
    }

    private static string FurnitureNameKey(string id)
    {
        return id + "*furniture:name";
    }

    private static string FurnitureDescriptionKey(string id)
    {
        return id + "*furniture:description";
    }

    /// <summary>
    /// Applies all building-related content within one hold of Sync, so no registration can change
    /// between the type, building data, construction and catalog steps.
    /// </summary>
    internal static void ApplyBuildings()
    {
        lock (Sync)
        {
            ApplyBuildingTypesLocked();
            ApplyBuildingDataLocked();
            ApplyConstructionsLocked();
            ApplyBuildingCatalogLocked();
        }
    }

    /// <summary>
    /// Server-only. Unlocks every default-unlocked construction in the current run. The id set is
    /// copied under the lock, and the server calls happen outside it. A construction missing from
    /// the database is warned about on each pass; one already unlocked is skipped.
    /// </summary>
    internal static void ApplyConstructionUnlocks()
    {
        if (!IsServerContentReady())
            return;

        List<string> constructionIds;
        lock (Sync)
        {
            constructionIds = new List<string>(DefaultUnlockedConstructionIds);
        }

        for (var i = 0; i < constructionIds.Count; i++)
        {
            var id = constructionIds[i];
            if (ConstructionDataBase.GetConstructionOrNull(id) == null)
            {
                LogWarning($"Cannot unlock missing construction '{id}'.");
                continue;
            }

            if (ServerRunState.UnlockedConstructionRecipes.Contains(id))
                continue;

            // Each unlock is attempted separately, so one failing construction does not stop the
            // rest from being unlocked.
            try
            {
                ConstructionRecipesServerManager.AddRecipe(id, true);
            }
            catch (Exception ex)
            {
                LogWarning($"Cannot unlock construction '{id}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Registered types are added in one AddBuildingTypes batch after this class's earlier copies
    /// are removed. Name is replaced by the localization key only when a display name was
    /// registered; otherwise the caller's Name is kept.
    /// </summary>
    private static void ApplyBuildingTypesLocked()
    {
        if (BuildingTypeRegistrations.Count == 0)
            return;

        var buildingTypes = new List<BuildingTypeData>(BuildingTypeRegistrations.Count);
        foreach (var registration in BuildingTypeRegistrations.Values)
        {
            if (!string.IsNullOrEmpty(registration.Name))
                registration.BuildingType.Name = BuildingTypeNameKey(registration.BuildingType.Id);
            buildingTypes.Add(registration.BuildingType);
        }

        foreach (var buildingType in buildingTypes)
        {
            if (AppliedBuildingTypeIds.Contains(buildingType.Id))
                BuildingTypeDataBase.DataMap.Remove(buildingType.Id);
        }

        BuildingTypeDataBase.AddBuildingTypes(buildingTypes);
        foreach (var buildingType in buildingTypes)
            AppliedBuildingTypeIds.Add(buildingType.Id);
    }

    /// <summary>
    /// Same remove-then-batch-add pattern for BuildingData. Only ids this class applied before are
    /// removed first.
    /// </summary>
    private static void ApplyBuildingDataLocked()
    {
        if (BuildingRegistrations.Count == 0)
            return;

        var buildings = new List<BuildingData>(BuildingRegistrations.Count);
        foreach (var registration in BuildingRegistrations.Values)
            buildings.Add(registration.Building);

        foreach (var building in buildings)
        {
            if (AppliedBuildingIds.Contains(building.Id))
                BuildingDataBase.BuildingDataMap.Remove(building.Id);
        }

        BuildingDataBase.AddBuildings(buildings);
        foreach (var building in buildings)
            AppliedBuildingIds.Add(building.Id);
    }

    /// <summary>
    /// Constructions get their name and description keys, as RegisterConstruction does. Earlier
    /// copies are removed through RemoveConstruction, so their upgrade links are cleared as well.
    /// The batch is then added.
    /// </summary>
    private static void ApplyConstructionsLocked()
    {
        if (ConstructionRegistrations.Count == 0)
            return;

        var constructions = new List<ConstructionModel>(ConstructionRegistrations.Count);
        foreach (var registration in ConstructionRegistrations.Values)
        {
            if (!string.IsNullOrEmpty(registration.Name))
                registration.Construction.Name = ConstructionNameKey(registration.Construction.Id);
            if (!string.IsNullOrEmpty(registration.Description))
                registration.Construction.Description = ConstructionDescriptionKey(registration.Construction.Id);
            constructions.Add(registration.Construction);
        }

        foreach (var construction in constructions)
        {
            if (AppliedConstructionIds.Contains(construction.Id))
                RemoveConstruction(construction.Id);
        }

        ConstructionDataBase.AddConstructions(constructions);
        foreach (var construction in constructions)
            AppliedConstructionIds.Add(construction.Id);
    }

    /// <summary>
    /// Removing a construction also removes it from the upgrade list of the construction named by
    /// its UpgradeForId. That list is dropped when it becomes empty, so the upgrade map holds no
    /// entry for the removed construction.
    /// </summary>
    private static void RemoveConstruction(string constructionId)
    {
        if (ConstructionDataBase.DataMap.TryGetValue(constructionId, out var construction) &&
            !string.IsNullOrWhiteSpace(construction.UpgradeForId) &&
            ConstructionDataBase.UpgradeMap.TryGetValue(construction.UpgradeForId, out var upgrades))
        {
            upgrades.RemoveAll(item => string.Equals(item.Id, constructionId, StringComparison.Ordinal));
            if (upgrades.Count == 0)
                ConstructionDataBase.UpgradeMap.Remove(construction.UpgradeForId);
        }

        ConstructionDataBase.DataMap.Remove(constructionId);
    }

    /// <summary>
    /// Checks and fills a construction before it is stored. Materials default to an empty
    /// aggregate, a missing icon becomes "sam", and a Type of 0 is treated as unset and becomes
    /// Permanent. Because this defaulting runs first, a construction with no Type must also name
    /// SpawnedId. Missing space info or areas throw ArgumentException.
    /// </summary>
    private static void ValidateConstruction(ConstructionModel construction)
    {
        construction.ConstructionMaterialsRequirement ??= new ConstructionMaterialsAggregate();
        if (construction.ConstructionSpaceInfo == null || construction.ConstructionSpaceInfo.Areas == null)
            throw new ArgumentException("Construction must define ConstructionSpaceInfo and at least one area.", nameof(construction));
        if (string.IsNullOrWhiteSpace(construction.IconId))
            construction.IconId = "sam";
        if (construction.Type == 0)
            construction.Type = ConstructionType.Permanent;
        if (construction.Type == ConstructionType.Permanent && string.IsNullOrWhiteSpace(construction.SpawnedId))
            throw new ArgumentException("Building construction must define SpawnedId.", nameof(construction));
    }

    private static string BuildingTypeNameKey(string id)
    {
        return id + "*building_type:name";
    }

    private static string ConstructionNameKey(string id)
    {
        return id + "*construction:name";
    }

    private static string ConstructionDescriptionKey(string id)
    {
        return id + "*construction:description";
    }

    /// <summary>
    /// Runs every Apply step without setting any readiness flag. The steps that check a flag
    /// (spells, maps, unlocks, recipe groups, icons, VFX) only do work if an earlier phase entry
    /// point already set it.
    /// </summary>
    public static void ApplyAll()
    {
        ApplyLocalization();
        ApplyItems();
        ApplySpells();
        ApplyMaps();
        ApplyBuildings();
        ApplyItemRecipes();
        ApplyJobs();
        ApplyWorkRecipes();
        ApplyWorkRecipeGroups();
        ApplyWorkRecipeUnlocks();
        ApplyConstructionUnlocks();
        ApplyShops();
        ApplyDropTables();
        ApplyClientSpells();
        ApplyServerSpells();
        ApplyIcons();
        ApplyVfx();
    }

    /// <summary>
    /// Shared phase. Sets only the shared flag, and ApplyWorkRecipeGroups is not in this list. The
    /// server-only unlock steps return at once unless the server phase has already run.
    /// </summary>
    public static void ApplySharedContent()
    {
        lock (Sync)
        {
            SharedContentReady = true;
        }

        ApplyLocalization();
        ApplyItems();
        ApplySpells();
        ApplyMaps();
        ApplyBuildings();
        ApplyItemRecipes();
        ApplyJobs();
        ApplyWorkRecipes();
        ApplyWorkRecipeUnlocks();
        ApplyConstructionUnlocks();
        ApplyShops();
    }

    /// <summary>
    /// Server-side variant of the shared phase. It also marks work recipe groups ready and applies
    /// them.
    /// </summary>
    internal static void ApplyServerSharedContent()
    {
        lock (Sync)
        {
            SharedContentReady = true;
            WorkRecipeGroupsReady = true;
        }

        ApplyLocalization();
        ApplyItems();
        ApplySpells();
        ApplyMaps();
        ApplyBuildings();
        ApplyItemRecipes();
        ApplyJobs();
        ApplyWorkRecipes();
        ApplyWorkRecipeGroups();
        ApplyWorkRecipeUnlocks();
        ApplyConstructionUnlocks();
        ApplyShops();
    }

    /// <summary>
    /// Server phase. Sets the shared, group and server flags before applying, so the unlock steps,
    /// server spells and drop tables do their work. Localization, shared spell data, item recipes
    /// and shops are not reapplied here.
    /// </summary>
    public static void ApplyServerContent()
    {
        lock (Sync)
        {
            SharedContentReady = true;
            WorkRecipeGroupsReady = true;
            ServerContentReady = true;
        }

        ApplyItems();
        ApplyMaps();
        ApplyBuildings();
        ApplyJobs();
        ApplyWorkRecipes();
        ApplyWorkRecipeGroups();
        ApplyWorkRecipeUnlocks();
        ApplyConstructionUnlocks();
        ApplyServerSpells();
        ApplyDropTables();
    }

    /// <summary>
    /// Client phase. Sets the client flag and applies only the client spell type, icons and VFX,
    /// which need the client graphics state.
    /// </summary>
    public static void ApplyClientContent()
    {
        lock (Sync)
        {
            ClientContentReady = true;
        }

        ApplyClientSpells();
        ApplyIcons();
        ApplyVfx();
    }

    /// <summary>
    /// The flag readers take the lock, so a flag set on one thread is seen by registration calls
    /// made on another.
    /// </summary>
    private static bool IsSharedContentReady()
    {
        lock (Sync)
        {
            return SharedContentReady;
        }
    }

    private static bool AreWorkRecipeGroupsReady()
    {
        lock (Sync)
        {
            return WorkRecipeGroupsReady;
        }
    }

    private static bool IsServerContentReady()
    {
        lock (Sync)
        {
            return ServerContentReady;
        }
    }

    private static bool IsClientContentReady()
    {
        lock (Sync)
        {
            return ClientContentReady;
        }
    }

    private static bool AreServerMapsReady()
    {
        lock (Sync)
        {
            return ServerMapsReady;
        }
    }

    /// <summary>
    /// Only sets the flag. ApplyMaps must still run, directly or through a later map registration,
    /// before registered maps load.
    /// </summary>
    internal static void MarkServerMapsReady()
    {
        lock (Sync)
        {
            ServerMapsReady = true;
        }
    }

    /// <summary>
    /// Not gated by a flag itself; the drop registry only calls it once the server phase is ready.
    /// Tables are rebuilt from their models on each pass, and every recorded item addition is then
    /// merged in, so additions are restored after a table is replaced.
    /// </summary>
    internal static void ApplyDropTables()
    {
        lock (Sync)
        {
            if (DropTables.Count > 0)
            {
                var serverDropTables = new List<ServerDropTableData>(DropTables.Count);
                foreach (var registration in DropTables.Values)
                {
                    serverDropTables.Add(new ServerDropTableData
                    {
                        Id = registration.Id,
                        DropTable = DropTableSystem.FromDropTableModel(registration.Model)
                    });
                }

                foreach (var serverDropTable in serverDropTables)
                {
                    if (AppliedDropTableIds.Contains(serverDropTable.Id))
                        ServerDropTablesDataBase.ServerDropTableDataMap.Remove(serverDropTable.Id);
                }

                ServerDropTablesDataBase.AddDropTables(serverDropTables);
                foreach (var serverDropTable in serverDropTables)
                    AppliedDropTableIds.Add(serverDropTable.Id);
            }

            for (var i = 0; i < DropTableItems.Count; i++)
            {
                var registration = DropTableItems[i];
                var serverDropTable = ServerDropTablesDataBase.GetDropTableItemListOrNull(registration.DropTableId);
                // An addition aimed at an unknown table is warned about on every pass and kept for
                // later passes.
                if (serverDropTable == null)
                {
                    LogWarning($"Cannot add item '{registration.Item.ItemId}' to missing drop table '{registration.DropTableId}'.");
                    continue;
                }

                // AddDrop returns a new system only when the item was not already present, so
                // replaying additions on each pass keeps a single copy.
                serverDropTable.DropTable = AddDrop(serverDropTable.DropTable, registration.Item);
            }
        }
    }

    /// <summary>
    /// Rebuilds a DropTableSystem with one extra drop by converting its existing unslotted and
    /// slotted drops back into a model. If an equal drop already exists, the original system is
    /// returned untouched. Unslotted drops are compared including chance. Slotted drops are
    /// compared only within the same slot, ignoring chance. Example: an item for slot 2 matches
    /// only a slot-2 drop with the same ids, aura and amounts.
    /// </summary>
    private static DropTableSystem AddDrop(DropTableSystem system, DropTableItemSpawnModel item)
    {
        var model = new DropTableModel();
        foreach (var drop in system._itemDrops)
        {
            if (!item.IsSlotted && DropMatches(drop, item, true))
                return system;
            model.DropTableItemSpawns.Add(FromItemDrop(drop, false, 0));
        }

        foreach (var slot in system._dropTableSlots)
        {
            foreach (var drop in slot.Value.ItemDrops)
            {
                if (item.IsSlotted && item.SlotIndex == slot.Key && DropMatches(drop, item, false))
                    return system;
                model.DropTableItemSpawns.Add(FromItemDrop(drop, true, slot.Key));
            }
        }

        model.DropTableItemSpawns.Add(CloneDrop(item));
        return DropTableSystem.FromDropTableModel(model);
    }

    /// <summary>
    /// Compares item id, nested table id, aura and amount range. Chance is compared only when
    /// requested, with a 0.001 tolerance, so 0.25 and 0.2505 count as equal.
    /// </summary>
    private static bool DropMatches(ItemDrop drop, DropTableItemSpawnModel item, bool compareChance)
    {
        return drop.ItemId == item.ItemId && drop.DropTableId == item.DropTableId && drop.ItemAuraId == item.AuraId &&
               drop.MinAmount == item.MinAmount && drop.MaxAmount == item.MaxAmount &&
               (!compareChance || Math.Abs(drop.Chance - item.SpawnChance) < 0.001f);
    }

    /// <summary>
    /// Converts a runtime drop back into a spawn model, carrying the slot flag and the index of the
    /// slot it was found in.
    /// </summary>
    private static DropTableItemSpawnModel FromItemDrop(ItemDrop drop, bool slotted, int slotIndex)
    {
        return new DropTableItemSpawnModel
        {
            SpawnChance = drop.Chance,
            MaxAmount = drop.MaxAmount,
            MinAmount = drop.MinAmount,
            ItemId = drop.ItemId,
            DropTableId = drop.DropTableId,
            PossibleItemAuras = drop.PossibleItemAuras,
            AuraId = drop.ItemAuraId,
            IsSlotted = slotted,
            SlotIndex = slotIndex
        };
    }

    /// <summary>
    /// Copies the registered item, so the model handed to FromDropTableModel is a separate object
    /// from the one the mod holds.
    /// </summary>
    private static DropTableItemSpawnModel CloneDrop(DropTableItemSpawnModel item)
    {
        return new DropTableItemSpawnModel
        {
            SpawnChance = item.SpawnChance,
            MaxAmount = item.MaxAmount,
            MinAmount = item.MinAmount,
            ItemId = item.ItemId,
            DropTableId = item.DropTableId,
            PossibleItemAuras = item.PossibleItemAuras,
            AuraId = item.AuraId,
            IsSlotted = item.IsSlotted,
            SlotIndex = item.SlotIndex
        };
    }

    /// <summary>
    /// Client-only. Needs the graphics device and the default normal and metal maps, because every
    /// icon sprite sheet is built with them; without them it warns and waits for a later call. A
    /// registration whose variations all fail is skipped entirely.
    /// </summary>
    internal static void ApplyIcons()
    {
        lock (Sync)
        {
            if (!ClientContentReady || IconRegistrations.Count == 0)
                return;

            if (Globals.GraphicsDevice == null || CandideCreator.Shared.Content.DefaultNormalMap == null || CandideCreator.Shared.Content.DefaultMetalMap == null)
            {
                LogWarning("Cannot apply custom icons before client graphics content is ready.");
                return;
            }

            // Sets the shared backup graphics device before any texture is loaded in this pass,
            // and leaves it set afterwards.
            CandideCreator.Shared.Content.BackupGraphicsDevice = Globals.GraphicsDevice;
            var icons = new List<IconData>(IconRegistrations.Count);
            foreach (var registration in IconRegistrations.Values)
            {
                var variations = BuildIconVariations(registration);
                if (variations.Count == 0)
                    continue;

                icons.Add(new IconData
                {
                    Id = registration.Id,
                    Variations = variations
                });
            }

            // Icons this class added earlier are removed from the database, and their old textures
            // released, before the new batch goes in.
            if (icons.Count > 0)
            {
                foreach (var icon in icons)
                {
                    if (AppliedIconIds.Contains(icon.Id))
                    {
                        // The replaced icon's textures were made by an earlier pass, so they are released.
                        if (IconDataBase.IconDataMap.TryGetValue(icon.Id, out var replaced))
                        {
                            foreach (var variation in replaced.Variations.Values)
                                variation.SpriteSheet.Texture.Dispose();
                        }
                        IconDataBase.IconDataMap.Remove(icon.Id);
                    }
                }

                // The batch is added after the removals, so the ids being replaced are already
                // free.
                IconDataBase.AddIcons(icons);
                foreach (var icon in icons)
                    AppliedIconIds.Add(icon.Id);
            }
        }
    }

    /// <summary>
    /// Builds up to four size variations from one registration. Textures are cached by path for
    /// this call, so UsePng reads the file once for all four sizes. Scaled variations get their own
    /// new textures.
    /// </summary>
    private static Dictionary<IconFlag, Icon> BuildIconVariations(IconRegistration registration)
    {
        var variations = new Dictionary<IconFlag, Icon>();
        var textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        var warnedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Small becomes the map icon, Medium the hotbar item, Large the skills-menu and routines
        // icon, and Huge the entity interaction menu icon.
        AddIconVariation(variations, IconFlag.MapIcon, registration.Options.Small, registration.Id, textures, warnedPaths);
        AddIconVariation(variations, IconFlag.HotbarItem, registration.Options.Medium, registration.Id, textures, warnedPaths);
        AddIconVariation(variations, IconFlag.SkillsMenuAndNpcRoutines, registration.Options.Large, registration.Id, textures, warnedPaths);
        AddIconVariation(variations, IconFlag.EntityInteractionMenu, registration.Options.Huge, registration.Id, textures, warnedPaths);
        // A loaded sheet that no variation kept (only scaled copies of it, or none) is released.
        foreach (var texture in textures.Values)
        {
            if (!variations.Values.Any(icon => icon.SpriteSheet.Texture == texture))
                texture.Dispose();
        }
        return variations;
    }

    /// <summary>
    /// Adds one variation. A variant with no path is silently absent. An invalid size, a missing
    /// file or an out-of-range frame logs a warning and leaves only that flag unset, while the
    /// other sizes still load.
    /// </summary>
    private static void AddIconVariation(
        Dictionary<IconFlag, Icon> variations,
        IconFlag flag,
        IconVariantRegistration? variant,
        string iconId,
        Dictionary<string, Texture2D> textures,
        HashSet<string> warnedPaths)
    {
        if (variant == null || string.IsNullOrWhiteSpace(variant.Path))
            return;

        if (variant.SpriteWidth <= 0 || variant.SpriteHeight <= 0)
        {
            LogWarning($"Cannot register icon '{iconId}' variation '{flag}' with invalid sprite size {variant.SpriteWidth}x{variant.SpriteHeight}.");
            return;
        }

        var sourceTexture = LoadIconTexture(ResolvePath(variant.Path), iconId, textures, warnedPaths);
        if (sourceTexture == null)
            return;

        var texture = sourceTexture;
        if (variant.ScaleToTarget)
        {
            texture = ScaleIconTexture(sourceTexture, variant, iconId, flag);
            if (texture == null)
                return;
        }

        // A scaled texture holds exactly one sprite at the target size, so its sheet uses the
        // target size and frame 0. An unscaled variant points into the original sheet at its own
        // sprite size and frame.
        var spriteWidth = variant.ScaleToTarget ? variant.TargetWidth : variant.SpriteWidth;
        var spriteHeight = variant.ScaleToTarget ? variant.TargetHeight : variant.SpriteHeight;
        var frame = variant.ScaleToTarget ? 0 : variant.Frame;

        var sprite = new CandideCreator.Shared.Graphics.SpriteSheet(
            texture,
            CandideCreator.Shared.Content.DefaultNormalMap,
            CandideCreator.Shared.Content.DefaultMetalMap,
            spriteWidth,
            spriteHeight);

        AddIconAliases(variations, flag, new Icon(sprite, frame));
    }

    /// <summary>
    /// Registers the icon under its own flag and under the highlighted, shimmered, animated and
    /// highlighted+shimmered forms of its base kind. The base kind is found by masking the flag to
    /// its UiIcon, GroundIcon and WorldIcon bits. A UiIcon base is also used for the backpack slot.
    /// When two sizes share a base kind, the size added later overwrites the shared alias entries.
    /// </summary>
    private static void AddIconAliases(Dictionary<IconFlag, Icon> variations, IconFlag flag, Icon icon)
    {
        variations[flag] = icon;
        var normalized = flag & (IconFlag.UiIcon | IconFlag.GroundIcon | IconFlag.WorldIcon);
        variations[normalized | IconFlag.HighLighted] = icon;
        variations[normalized | IconFlag.Shimmered] = icon;
        variations[normalized | IconFlag.Animated] = icon;
        variations[normalized | IconFlag.HighLighted | IconFlag.Shimmered] = icon;
        if (normalized == IconFlag.UiIcon)
            variations[IconFlag.OnBackpackSlot] = icon;
    }

    /// <summary>
    /// Cuts one frame from a sheet, or takes the whole image with UseFullSource, and resizes it by
    /// nearest-neighbour sampling. Frames are numbered row by row. Example: a 64x32 sheet of 32x32
    /// sprites has 2 columns, so frame 1 starts at x 32, y 0. Scaled to 16x16, target x 5 samples
    /// source x 32 + 5*32/16 = 42.
    /// </summary>
    private static Texture2D? ScaleIconTexture(
        Texture2D source,
        IconVariantRegistration variant,
        string iconId,
        IconFlag flag)
    {
        var sourceSpriteWidth = variant.UseFullSource ? source.Width : variant.SpriteWidth;
        var sourceSpriteHeight = variant.UseFullSource ? source.Height : variant.SpriteHeight;
        var columns = Math.Max(1, source.Width / sourceSpriteWidth);
        var sourceX = variant.UseFullSource ? 0 : (variant.Frame % columns) * sourceSpriteWidth;
        var sourceY = variant.UseFullSource ? 0 : (variant.Frame / columns) * sourceSpriteHeight;
        // Returns null with a warning when the frame lies past the sheet's edge; for example,
        // frame 4 on a sheet with 2 columns and 2 rows.
        if (sourceX + sourceSpriteWidth > source.Width || sourceY + sourceSpriteHeight > source.Height)
        {
            LogWarning($"Cannot register icon '{iconId}' variation '{flag}' because frame {variant.Frame} is outside '{variant.Path}'.");
            return null;
        }

        // No copy is needed when frame 0 already has the target size. The cached sheet is
        // returned, and the sprite sheet built later reads frame 0 at the target size from it.
        if (sourceSpriteWidth == variant.TargetWidth && sourceSpriteHeight == variant.TargetHeight && variant.Frame == 0)
            return source;

        // Reads the whole source texture once. Pixels are stored row by row, so pixel (x, y) sits
        // at index y * width + x.
        var sourcePixels = new Microsoft.Xna.Framework.Color[source.Width * source.Height];
        source.GetData(sourcePixels);
        var targetPixels = new Microsoft.Xna.Framework.Color[variant.TargetWidth * variant.TargetHeight];
        for (var y = 0; y < variant.TargetHeight; y++)
        {
            // Integer division floors the position, so each target row samples the source row at
            // or just before its proportional place.
            var sampledRowY = sourceY + (y * sourceSpriteHeight / variant.TargetHeight);
            for (var x = 0; x < variant.TargetWidth; x++)
            {
                var sampledColumnX = sourceX + (x * sourceSpriteWidth / variant.TargetWidth);
                targetPixels[(y * variant.TargetWidth) + x] = sourcePixels[(sampledRowY * source.Width) + sampledColumnX];
            }
        }

        // The new texture is named "iconId:flag" and belongs to the variation that uses it.
        var target = new Texture2D(Globals.GraphicsDevice, variant.TargetWidth, variant.TargetHeight);
        target.Name = iconId + ":" + flag;
        target.SetData(targetPixels);
        return target;
    }

    /// <summary>
    /// Loads each path at most once per BuildIconVariations call. A missing file is warned about
    /// once per path for that call. A load failure logs a warning and returns null.
    /// </summary>
    private static Texture2D? LoadIconTexture(
        string path,
        string iconId,
        Dictionary<string, Texture2D> textures,
        HashSet<string> warnedPaths)
    {
        if (textures.TryGetValue(path, out var texture))
            return texture;

        if (!File.Exists(path))
        {
            if (warnedPaths.Add(path))
                LogWarning($"Cannot register icon '{iconId}' because '{path}' does not exist.");
            return null;
        }

        try
        {
            texture = Texture2D.FromFile(Globals.GraphicsDevice, path);
            texture.Name = iconId;
            textures[path] = texture;
            return texture;
        }
        catch (Exception ex)
        {
            LogWarning($"Cannot load icon '{iconId}' from '{path}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Rebuilds every registered item on each pass by running its Configure action on a fresh
    /// ItemData, so configuration is replayed rather than stored. The id is pinned, and Description
    /// is forced to the key or null after Configure. A stack size of zero or less becomes 1, and a
    /// blank icon becomes "sam". The database is only touched after all items are built.
    /// </summary>
    internal static void ApplyItems()
    {
        lock (Sync)
        {
            var items = new List<ItemData>(ItemRegistrations.Count);
            foreach (var registration in ItemRegistrations.Values)
            {
                var item = new ItemData
                {
                    Id = registration.Id,
                    Description = registration.Description == null ? null : ItemDescriptionKey(registration.Id)
                };
                // Configure may set any field, but the Description it sets is overwritten
                // afterwards with the registration's key or null.
                registration.Configure(item);
                if (string.IsNullOrWhiteSpace(item.Id))
                    item.Id = registration.Id;
                // The throw happens inside the lock and before AddItems, so it ends the whole pass
                // with no item from this pass added.
                if (item.Id != registration.Id)
                    throw new InvalidOperationException($"Item registration '{registration.Id}' changed its item id to '{item.Id}'.");
                item.Description = registration.Description == null ? null : ItemDescriptionKey(registration.Id);
                if (item.MaxStackSize <= 0)
                    item.MaxStackSize = 1;
                if (string.IsNullOrWhiteSpace(item.Icon))
                    item.Icon = "sam";
                items.Add(item);
            }

            if (items.Count > 0)
            {
                foreach (var item in items)
                {
                    if (AppliedItemIds.Contains(item.Id))
                        ItemDataBase.DataMap.Remove(item.Id);
                }

                ItemDataBase.AddItems(items);
                foreach (var item in items)
                    AppliedItemIds.Add(item.Id);
            }
        }
    }

    private static string ItemNameKey(string id)
    {
        return id + "*item:name";
    }

    private static string ItemDescriptionKey(string id)
    {
        return id + "*item:description";
    }

    /// <summary>
    /// True only for jobs registered through this class. Null or empty ids return false.
    /// </summary>
    internal static bool IsRegisteredJob(string? jobId)
    {
        if (string.IsNullOrEmpty(jobId))
            return false;

        lock (Sync)
        {
            return JobRegistrations.ContainsKey(jobId);
        }
    }

    /// <summary>
    /// Job names always point at the masculine and feminine keys that JobContentRegistry.Register
    /// fills, and a blank icon becomes "sam". Before AddJobs runs, earlier copies are removed from
    /// both the job map and the citizen-generation job list.
    /// </summary>
    internal static void ApplyJobs()
    {
        lock (Sync)
        {
            if (JobRegistrations.Count == 0)
                return;

            var jobs = new List<JobData>(JobRegistrations.Count);
            foreach (var registration in JobRegistrations.Values)
            {
                registration.Job.MName = JobNameKey(registration.Job.Id);
                registration.Job.FName = JobFeminineNameKey(registration.Job.Id);
                if (string.IsNullOrWhiteSpace(registration.Job.Icon))
                    registration.Job.Icon = "sam";
                jobs.Add(registration.Job);
            }

            foreach (var job in jobs)
            {
                if (AppliedJobIds.Contains(job.Id))
                {
                    JobDataBase.DataMap.Remove(job.Id);
                    JobDataBase.JobsPartOfCitizenGeneration.Remove(job.Id);
                }
            }

            JobDataBase.AddJobs(jobs);
            foreach (var job in jobs)
                AppliedJobIds.Add(job.Id);
        }
    }

    private static string JobNameKey(string id)
    {
        return id + "*job:name";
    }

    private static string JobFeminineNameKey(string id)
    {
        return id + "*job:name:feminine";
    }

    /// <summary>
    /// Writes the full string set into the game's string table on every call, so repeated calls
    /// give the same result.
    /// </summary>
    public static void ApplyLocalization()
    {
        lock (Sync)
        {
            foreach (var pair in Strings)
                StringDefinitions.Strings[pair.Key] = new StringDefinition(pair.Value);
        }
    }

    /// <summary>
    /// Finds the mod that called into a registry. It walks the call stack outward, skipping frames
    /// from this assembly and the core library, and takes the first other assembly. If any type
    /// there carries BepInPlugin, that plugin's name and GUID are used; otherwise the assembly name
    /// fills all three fields. With no such frame, the source is "Unknown mod".
    /// </summary>
    private static RegistrationSource GetRegistrationSource()
    {
        var stackTrace = new StackTrace();
        for (var i = 0; i < stackTrace.FrameCount; i++)
        {
            var method = stackTrace.GetFrame(i)?.GetMethod();
            var assembly = method?.DeclaringType?.Assembly;
            if (assembly == null || assembly == FrameworkAssembly)
                continue;

            var assemblyName = assembly.GetName().Name;
            if (assemblyName == "mscorlib" || assemblyName == "System.Private.CoreLib")
                continue;

            // Scans every type in the calling assembly for the plugin attribute. This runs on each
            // registration call that records a source.
            var plugin = assembly.GetTypes().Select(type => type.GetCustomAttribute<BepInPlugin>()).FirstOrDefault(attribute => attribute != null);
            return plugin != null
                ? new RegistrationSource(plugin.Name, plugin.GUID, assembly.GetName().Name!)
                : new RegistrationSource(assembly.GetName().Name!, assembly.GetName().Name!, assembly.GetName().Name!);
        }

        return new RegistrationSource("Unknown mod", "unknown", "unknown");
    }

    /// <summary>
    /// Writes an info log line with the mod's display name and the item id.
    /// </summary>
    private static void LogItemRegistration(RegistrationSource source, string id)
    {
        RomesteadContentFramework.Logger?.LogInfo($"[{source.DisplayName}] 注册物品 {id}");
    }

    private static void LogWarning(string message)
    {
        RomesteadContentFramework.Logger?.LogWarning(message);
    }

    /// <summary>
    /// Appends the registering mod's display name to the warning text.
    /// </summary>
    private static void LogWarning(RegistrationSource source, string message)
    {
        RomesteadContentFramework.Logger?.LogWarning($"{message} Source: {source.DisplayName}.");
    }

    /// <summary>
    /// Server map loading waits for MarkServerMapsReady. Registrations are copied under the lock
    /// and loaded after it is released, so file reading and deserialization run without holding
    /// Sync.
    /// </summary>
    internal static void ApplyMaps()
    {
        if (!AreServerMapsReady())
            return;

        List<MapRegistration> registrations;
        lock (Sync)
        {
            if (MapRegistrations.Count == 0)
                return;

            registrations = new List<MapRegistration>(MapRegistrations.Values);
        }

        for (var i = 0; i < registrations.Count; i++)
            ApplyServerMap(registrations[i]);
    }

    /// <summary>
    /// Client map hook. Returns false, letting the game load normally, when the name is neither
    /// registered nor eligible for fallback. A registered map loads from its own files. If that
    /// fails and the game's content folder has a map of that name, false is returned so the game's
    /// map is used; otherwise a fallback is tried. Example: an unregistered "mymod:interior_shop"
    /// contains ':' and gets the interior fallback.
    /// </summary>
    internal static bool TryLoadClientWorld(string mapName, out World? world)
    {
        world = null;
        var normalized = NormalizeMapId(mapName);
        MapRegistration? registration;
        lock (Sync)
        {
            if (!MapRegistrations.TryGetValue(normalized, out registration))
            {
                if (!ShouldUseMissingMapFallbackLocked(normalized))
                    return false;

                registration = null;
            }
        }

        if (registration != null)
        {
            try
            {
                world = LoadClientWorld(registration);
                if (world != null)
                    return true;
            }
            catch (Exception ex)
            {
                LogWarning($"Cannot load client map '{registration.Id}': {ex.Message}");
            }
        }

        if (ClientContentMapExists(normalized))
            return false;

        return TryLoadFallbackClientWorld(normalized, out world);
    }

    /// <summary>
    /// Server counterpart. Returns the already loaded fallback world data for an eligible map name,
    /// or false when that fallback world is not present in ServerWorldDataManager.
    /// </summary>
    internal static bool TryGetFallbackServerWorldData(string mapName, out ServerWorldData? worldData)
    {
        worldData = null;
        var normalized = NormalizeMapId(mapName);
        lock (Sync)
        {
            if (!ShouldUseMissingMapFallbackLocked(normalized))
                return false;
        }

        var fallbackMap = GetMissingMapFallback(normalized);
        if (string.IsNullOrWhiteSpace(fallbackMap))
            return false;

        if (!ServerWorldDataManager.WorldData.TryGetValue(fallbackMap, out worldData))
            return false;

        LogMissingMapFallback(normalized, fallbackMap);
        return true;
    }

    /// <summary>
    /// Loads one registered map. Any failure, including a null result, installs the fallback world
    /// under the map id instead.
    /// </summary>
    private static void ApplyServerMap(MapRegistration registration)
    {
        try
        {
            var data = LoadServerWorldData(registration);
            if (data == null)
            {
                ApplyFallbackServerMap(registration.Id);
                return;
            }

            // Stored under the normalized id, replacing any earlier world data for that id.
            ServerWorldDataManager.WorldData[registration.Id] = data;
            lock (Sync)
            {
                AppliedMapIds.Add(registration.Id);
            }
        }
        catch (Exception ex)
        {
            LogWarning($"Cannot register map '{registration.Id}': {ex.Message}");
            ApplyFallbackServerMap(registration.Id);
        }
    }

    /// <summary>
    /// Stores the fallback world data under the missing map's normalized id, so one ServerWorldData
    /// object serves both names.
    /// </summary>
    private static void ApplyFallbackServerMap(string mapId)
    {
        if (!TryGetFallbackServerWorldData(mapId, out var data))
            return;

        ServerWorldDataManager.WorldData[NormalizeMapId(mapId)] = data!;
    }

    /// <summary>
    /// Builds server world data for a registered map. The file and reflection checks run before any
    /// file is opened; each returns null with a warning, which makes ApplyServerMap use the
    /// fallback.
    /// </summary>
    private static ServerWorldData? LoadServerWorldData(MapRegistration registration)
    {
        if (!File.Exists(registration.CmxPath))
        {
            LogWarning($"Cannot register map '{registration.Id}' because '{registration.CmxPath}' does not exist.");
            return null;
        }

        if (!File.Exists(registration.TmxPath))
        {
            LogWarning($"Cannot register map '{registration.Id}' because '{registration.TmxPath}' does not exist.");
            return null;
        }

        if (ServerDataSystem.Reflection == null)
        {
            LogWarning($"Cannot register map '{registration.Id}' before server map reflection is ready.");
            return null;
        }

        var serializer = new CandideDeserializer(null, null);
        World? world;
        using (var stream = File.OpenRead(registration.CmxPath))
        using (var reader = new BinaryReader(stream))
        {
            // The .cmx starts with a string, which LoadClientWorldFromContent reads as the TMX
            // name. Here it is skipped, because the TMX path comes from the registration.
            reader.ReadString();
            world = serializer.Deserialize<World>(ServerDataSystem.Reflection, reader.BaseStream, false);
        }

        if (world == null)
        {
            LogWarning($"Cannot register map '{registration.Id}' because '{registration.CmxPath}' did not deserialize.");
            return null;
        }

        // Custom doodad databases must be loaded before BuildServerWorldData, which looks up each
        // doodad's base entity by GUID.
        LoadServerCustomDoodadDatabases(registration, GetWorldDoodadDatabaseReferences(serializer, world));

        var tiledMap = LoadServerTiledMap(registration);
        return BuildServerWorldData(registration.Id, serializer, world, tiledMap);
    }

    /// <summary>
    /// Parses the TMX data without graphics. During parsing, the map's content root is set as the
    /// backup content path.
    /// </summary>
    private static TiledMap LoadServerTiledMap(MapRegistration registration)
    {
        return WithContentRoot(registration, () =>
        {
            var document = new XmlDocument();
            document.Load(registration.TmxPath);
            return TiledMapParser.ParseXMLDataOnly(document);
        });
    }

    /// <summary>
    /// Client load of a registered map. It requires client reflection, the graphics device and the
    /// content manager. Doodad databases and TMX parsing run inside WithContentRoot, where backup
    /// content under the map's root is preferred.
    /// </summary>
    private static World? LoadClientWorld(MapRegistration registration)
    {
        if (!File.Exists(registration.CmxPath))
        {
            LogWarning($"Cannot load client map '{registration.Id}' because '{registration.CmxPath}' does not exist.");
            return null;
        }

        if (!File.Exists(registration.TmxPath))
        {
            LogWarning($"Cannot load client map '{registration.Id}' because '{registration.TmxPath}' does not exist.");
            return null;
        }

        if (Globals.Reflection == null || Globals.GraphicsDevice == null || Globals.ContentManager == null)
        {
            LogWarning($"Cannot load client map '{registration.Id}' before client content is ready.");
            return null;
        }

        return WithContentRoot(registration, () =>
        {
            // Doodad databases are loaded before the world is deserialized.
            LoadClientCustomDoodadDatabases(registration);

            var graphicsDevice = Globals.GraphicsDevice;
            var contentManager = Globals.ContentManager;
            var serializer = new CandideDeserializer(graphicsDevice, contentManager);
            World? world;
            using (var stream = File.OpenRead(registration.CmxPath))
            using (var reader = new BinaryReader(stream))
            {
                reader.ReadString();
                world = serializer.Deserialize<World>(Globals.Reflection, reader.BaseStream, false);
            }

            if (world == null)
                return null;

            var document = new XmlDocument();
            document.Load(registration.TmxPath);
            var parser = new TiledMapParser(contentManager);
            world.Map = parser.ParseXml(document, graphicsDevice);
            return world;
        });
    }

    /// <summary>
    /// Reads the map's doodad database references and loads each .cdb found under the content root.
    /// A database the game already loaded is left alone. One this class loaded before is reloaded,
    /// after its old doodads are removed. Without a content root, nothing is loaded.
    /// </summary>
    private static void LoadClientCustomDoodadDatabases(MapRegistration registration)
    {
        if (string.IsNullOrWhiteSpace(registration.ContentRoot))
            return;

        // The CMX is opened a second time here, with a reflection set up to keep the reference
        // list as extra data.
        var references = ReadWorldDoodadDatabaseReferences(registration.CmxPath);
        for (var i = 0; i < references.Count; i++)
        {
            var fileName = NormalizeContentId(references[i].DoodadName);
            var directoryPath = NormalizeContentId(references[i].Path);
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(directoryPath))
                continue;

            var cdbPath = GetContentFilePath(registration.ContentRoot, directoryPath + "/" + fileName + ".cdb");
            if (string.IsNullOrWhiteSpace(cdbPath) || !File.Exists(cdbPath))
                continue;

            // The game's database dictionary stays locked for the whole check, remove, read and
            // store sequence.
            lock (DoodadDatabaseManager.Databases)
            {
                var databaseAlreadyLoaded = DoodadDatabaseManager.Databases.ContainsKey(directoryPath);
                if (!ShouldLoadCustomDoodadDatabase(ClientCustomDoodadDatabaseSources, directoryPath, cdbPath, databaseAlreadyLoaded))
                    continue;

                RemovePreviouslyLoadedClientCustomDoodads(directoryPath);
                var database = CandideCreator.Shared.Storage.DoodadDatabaseReader.ReadDatabase(
                    cdbPath,
                    Globals.GraphicsDevice,
                    Globals.ContentManager,
                    Globals.Reflection);
                if (database == null)
                {
                    LogWarning($"Failed to load custom client doodad database '{directoryPath}/{fileName}' from '{cdbPath}'.");
                    continue;
                }

                // The database is stored under its directory path and named after its file,
                // matching the reference that named it.
                database.Path = directoryPath;
                database.DatabaseName = fileName;
                DoodadDatabaseManager.Databases[directoryPath] = database;
                MarkCustomDoodadDatabaseLoaded(ClientCustomDoodadDatabaseSources, ClientCustomDoodadDatabaseGuids, directoryPath, cdbPath, database);
            }
        }
    }

    /// <summary>
    /// Server counterpart, using the reference list already read from the deserialized world. Each
    /// load runs in its own try block, so one unreadable database only logs a warning.
    /// </summary>
    private static void LoadServerCustomDoodadDatabases(MapRegistration registration, List<(string DoodadName, string Path)> references)
    {
        if (string.IsNullOrWhiteSpace(registration.ContentRoot) || references.Count == 0)
            return;

        for (var i = 0; i < references.Count; i++)
        {
            var fileName = NormalizeContentId(references[i].DoodadName);
            var directoryPath = NormalizeContentId(references[i].Path);
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(directoryPath))
                continue;

            var cdbPath = GetContentFilePath(registration.ContentRoot, directoryPath + "/" + fileName + ".cdb");
            if (string.IsNullOrWhiteSpace(cdbPath) || !File.Exists(cdbPath))
                continue;

            var databaseAlreadyLoaded = ServerEntityDataManager.Databases.ContainsKey(directoryPath);
            if (!ShouldLoadCustomDoodadDatabase(ServerCustomDoodadDatabaseSources, directoryPath, cdbPath, databaseAlreadyLoaded))
                continue;

            try
            {
                RemovePreviouslyLoadedServerCustomDoodads(directoryPath);
                var database = CandideCreator.Shared.Storage.DoodadDatabaseReader.ReadDatabase(
                    cdbPath,
                    null,
                    null,
                    ServerGlobals.Reflection);
                if (database == null)
                {
                    LogWarning($"Failed to load custom server doodad database '{directoryPath}/{fileName}' from '{cdbPath}'.");
                    continue;
                }

                database.Path = directoryPath;
                database.DatabaseName = fileName;
                ServerEntityDataManager.Databases[directoryPath] = database;
                MarkCustomDoodadDatabaseLoaded(ServerCustomDoodadDatabaseSources, ServerCustomDoodadDatabaseGuids, directoryPath, cdbPath, database);
            }
            catch (Exception ex)
            {
                LogWarning($"Cannot load custom server doodad database '{directoryPath}/{fileName}' from '{cdbPath}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Deserializes the CMX with a fresh reflection that declares tuple types for doodad and world
    /// extra data, so GetExtraData can return the (DoodadName, Path) list. Only the references are
    /// used; the world object is discarded.
    /// </summary>
    private static List<(string DoodadName, string Path)> ReadWorldDoodadDatabaseReferences(string cmxPath)
    {
        var reflection = new CandideReflection();
        reflection.Configure<WorldDoodad>().SetExtraDataType<(string DoodadName, string Path, Guid EntityGuid, string BaseName, string Name, string DataName)>();
        reflection.Configure<World>().SetExtraDataType<List<(string DoodadName, string Path)>>();

        var serializer = new CandideDeserializer(null, null);
        World? world;
        using (var stream = File.OpenRead(cmxPath))
        using (var reader = new BinaryReader(stream))
        {
            reader.ReadString();
            world = serializer.Deserialize<World>(reflection, reader.BaseStream, false);
        }

        return GetWorldDoodadDatabaseReferences(serializer, world);
    }

    /// <summary>
    /// Returns an empty list for a null world, or when the extra data is absent or of another type.
    /// </summary>
    private static List<(string DoodadName, string Path)> GetWorldDoodadDatabaseReferences(CandideDeserializer deserializer, World? world)
    {
        if (world == null)
            return new List<(string DoodadName, string Path)>();

        var references = deserializer.GetExtraData(world) as List<(string DoodadName, string Path)>;
        return references ?? new List<(string DoodadName, string Path)>();
    }

    /// <summary>
    /// A path this class loaded before is always reloaded, so the newest file replaces it. Any
    /// other path is loaded only if the game has no database loaded at that path.
    /// </summary>
    private static bool ShouldLoadCustomDoodadDatabase(
        Dictionary<string, string> sources,
        string databasePath,
        string cdbPath,
        bool databaseAlreadyLoaded)
    {
        lock (Sync)
        {
            if (sources.ContainsKey(databasePath))
                return true;

            return !databaseAlreadyLoaded;
        }
    }

    /// <summary>
    /// Records the full file path and a copy of the database's GUID keys, so a later reload knows
    /// exactly which doodads to remove.
    /// </summary>
    private static void MarkCustomDoodadDatabaseLoaded(
        Dictionary<string, string> sources,
        Dictionary<string, HashSet<Guid>> guidsByDatabase,
        string databasePath,
        string cdbPath,
        CandideCreator.Shared.Models.DoodadDatabase database)
    {
        lock (Sync)
        {
            sources[databasePath] = Path.GetFullPath(cdbPath);
            var guids = new HashSet<Guid>();
            foreach (var guid in database.GuidMap.Keys)
                guids.Add(guid);

            guidsByDatabase[databasePath] = guids;
        }
    }

    /// <summary>
    /// Removes every doodad from the previous load out of the client entity systems, the base
    /// doodads and the name index.
    /// </summary>
    private static void RemovePreviouslyLoadedClientCustomDoodads(string databasePath)
    {
        var guids = GetPreviouslyLoadedCustomDoodads(ClientCustomDoodadDatabaseGuids, databasePath);
        for (var i = 0; i < guids.Count; i++)
        {
            var guid = guids[i];
            DoodadDatabaseManager.EntitySystems.Remove(guid);
            DoodadDatabaseManager.BaseDoodads.Remove(guid);
            RemoveClientDoodadNameReferences(guid);
        }
    }

    /// <summary>
    /// On the server only the entity systems are keyed by these GUIDs, so only they are cleared.
    /// </summary>
    private static void RemovePreviouslyLoadedServerCustomDoodads(string databasePath)
    {
        var guids = GetPreviouslyLoadedCustomDoodads(ServerCustomDoodadDatabaseGuids, databasePath);
        for (var i = 0; i < guids.Count; i++)
            ServerEntityDataManager.EntitySystems.Remove(guids[i]);
    }

    /// <summary>
    /// Returns a copy, so the removal loops run without holding Sync. An unknown path gives an
    /// empty list.
    /// </summary>
    private static List<Guid> GetPreviouslyLoadedCustomDoodads(Dictionary<string, HashSet<Guid>> guidsByDatabase, string databasePath)
    {
        lock (Sync)
        {
            if (!guidsByDatabase.TryGetValue(databasePath, out var guids))
                return new List<Guid>();

            return new List<Guid>(guids);
        }
    }

    /// <summary>
    /// Names are collected first and removed afterwards, because a dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private static void RemoveClientDoodadNameReferences(Guid guid)
    {
        var names = new List<string>();
        foreach (var pair in DoodadDatabaseManager.Names)
        {
            if (pair.Value == guid)
                names.Add(pair.Key);
        }

        for (var i = 0; i < names.Count; i++)
            DoodadDatabaseManager.Names.Remove(names[i]);
    }

    /// <summary>
    /// Drops any cached client exterior world for the id, so a re-registered map is built again.
    /// Any exception here is ignored, and registration continues.
    /// </summary>
    private static void ClearClientExteriorWorldCache(string mapId)
    {
        try
        {
            Candide.World.ExteriorWorldData.LoadedWorlds.Remove(NormalizeMapId(mapId));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loads a texture by content id from the content roots of registered maps, trying .png, .gif
    /// and .jpeg in each root. A load exception moves on to the next root, but a null texture ends
    /// the search with false. The backup graphics device is swapped in only for the load and
    /// restored in finally.
    /// </summary>
    internal static bool TryLoadRegisteredLooseTexture(string? path, out Texture2D? texture)
    {
        texture = null;
        var graphicsDevice = Globals.GraphicsDevice ?? CandideCreator.Shared.Content.BackupGraphicsDevice;
        if (string.IsNullOrWhiteSpace(path) || graphicsDevice == null)
            return false;

        var normalized = NormalizeContentId(path);
        var contentRoots = GetRegisteredContentRoots();
        for (var rootIndex = 0; rootIndex < contentRoots.Count; rootIndex++)
        {
            var filePath = FindLooseTexturePath(contentRoots[rootIndex], normalized);
            if (string.IsNullOrWhiteSpace(filePath))
                continue;

            var previousGraphicsDevice = CandideCreator.Shared.Content.BackupGraphicsDevice;
            try
            {
                CandideCreator.Shared.Content.BackupGraphicsDevice = graphicsDevice;
                texture = CandideCreator.Shared.Content.TextureFromFile(filePath, normalized);
                return texture != null;
            }
            catch (Exception ex)
            {
                LogWarning($"Cannot load loose texture '{normalized}' from '{filePath}': {ex.Message}");
            }
            finally
            {
                CandideCreator.Shared.Content.BackupGraphicsDevice = previousGraphicsDevice;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the distinct content roots, compared case-insensitively, in the map dictionary's
    /// enumeration order.
    /// </summary>
    private static List<string> GetRegisteredContentRoots()
    {
        lock (Sync)
        {
            var roots = new List<string>();
            foreach (var registration in MapRegistrations.Values)
            {
                if (!string.IsNullOrWhiteSpace(registration.ContentRoot) && !ContainsPath(roots, registration.ContentRoot!))
                    roots.Add(registration.ContentRoot!);
            }

            return roots;
        }
    }

    private static bool ContainsPath(List<string> paths, string path)
    {
        for (var i = 0; i < paths.Count; i++)
        {
            if (string.Equals(paths[i], path, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static string? FindLooseTexturePath(string contentRoot, string normalizedPath)
    {
        var extensions = new[] { ".png", ".gif", ".jpeg" };
        for (var i = 0; i < extensions.Length; i++)
        {
            var candidate = GetContentFilePath(contentRoot, normalizedPath + extensions[i]);
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Path.GetFullPath resolves relative paths against the process's current directory.
    /// </summary>
    internal static string ResolvePath(string path)
    {
        return Path.IsPathRooted(path) ? path : Path.GetFullPath(path);
    }

    /// <summary>
    /// Joins a content-relative id to a root. Ids that are rooted or contain ':' return null, so a
    /// drive path or namespaced id is never treated as a file under the root. Example: root
    /// "/mods/farm" with id "/doodads//trees/oak.cdb" becomes "/mods/farm/doodads/trees/oak.cdb".
    /// </summary>
    private static string? GetContentFilePath(string contentRoot, string relativePath)
    {
        var root = ResolvePath(contentRoot);
        var normalized = NormalizeContentId(relativePath);
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized) || normalized.IndexOf(':') >= 0)
            return null;

        return Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Loads the chosen game fallback map from the content folder. Returns false if the fallback
    /// file is absent, or if loading returns null or throws. A successful fallback is logged once
    /// per missing map.
    /// </summary>
    private static bool TryLoadFallbackClientWorld(string missingMapName, out World? world)
    {
        world = null;
        var fallbackMap = GetMissingMapFallback(missingMapName);
        if (string.IsNullOrWhiteSpace(fallbackMap) || !ClientContentMapExists(fallbackMap))
            return false;

        try
        {
            world = LoadClientWorldFromContent(fallbackMap);
            if (world == null)
                return false;

            LogMissingMapFallback(missingMapName, fallbackMap);
            return true;
        }
        catch (Exception ex)
        {
            LogWarning($"Cannot load fallback map '{fallbackMap}' for missing map '{missingMapName}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Loads a map that ships in the game's content folder. Here the CMX's first string names the
    /// TMX, relative to the content path. The TMX file is checked and loaded before the world is
    /// deserialized, so a missing TMX returns null without any deserialization.
    /// </summary>
    private static World? LoadClientWorldFromContent(string mapName)
    {
        if (Globals.Reflection == null || Globals.GraphicsDevice == null || Globals.ContentManager == null)
            return null;

        var cmxPath = Path.Join(Globals.ContentPath, mapName + ".cmx");
        if (!File.Exists(cmxPath))
            return null;

        using var stream = File.OpenRead(cmxPath);
        using var reader = new BinaryReader(stream);
        var graphicsDevice = Globals.GraphicsDevice;
        var contentManager = Globals.ContentManager;
        var serializer = new CandideDeserializer(graphicsDevice, contentManager);
        var tmxName = reader.ReadString();
        var tmxPath = Path.Join(Globals.ContentPath, tmxName + ".tmx");
        if (!File.Exists(tmxPath))
            return null;

        var document = new XmlDocument();
        document.Load(tmxPath);
        var world = serializer.Deserialize<World>(Globals.Reflection, reader.BaseStream, false);
        if (world == null)
            return null;

        var parser = new TiledMapParser(contentManager);
        world.Map = parser.ParseXml(document, graphicsDevice);
        return world;
    }

    /// <summary>
    /// Converts a deserialized world into server data: terrain collision, transport boxes, tile
    /// data and bounds from the TMX, and entity spawn data. EntityTerrainGroup starts empty and is
    /// replaced in AddServerEntitySpawnData.
    /// </summary>
    private static ServerWorldData BuildServerWorldData(string mapId, CandideDeserializer deserializer, World world, TiledMap? tiledMap)
    {
        var collisionGroup = new CollisionTerrainGroup(world.Terrains.Count);
        var data = new ServerWorldData
        {
            Name = mapId,
            Data = world,
            TiledMap = tiledMap,
            CollisionTerrainGroup = collisionGroup,
            EntityTerrainGroup = CollisionTerrainGroup.Empty,
            HeightAtPointLookup = HeightAtPointLookUp.CreateHeightAtPointLookup(world.Terrains, Vector2.Zero)
        };

        foreach (var terrain in world.Terrains)
            TerrainToCollisionHelper.AddCollisionFromTerrain(terrain, collisionGroup, Vector2.Zero);

        foreach (var transport in world.TransportNodes)
        {
            // Transport node box corners are rewritten in place with ToXzy, the same conversion
            // applied to doodad positions below.
            transport.Box.MinCorner = transport.Box.MinCorner.ToXzy();
            transport.Box.MaxCorner = transport.Box.MaxCorner.ToXzy();
        }

        if (tiledMap != null)
        {
            data.MinimumPosition = Vector2.Zero;
            // The bounds stop 0.1 short of the pixel size, so a 640x480 map allows positions up to
            // 639.9 by 479.9.
            data.MaximumPosition = new Vector2(tiledMap.PixelWidth - 0.1f, tiledMap.PixelHeight - 0.1f);
            // Tile data is optional. When the TMX yields none, the world data has no tiles, tile
            // heights or tile collision.
            var tileData = SharedWorldHandler.LoadWorldTilesFromTiledMap(tiledMap, mapId);
            if (tileData != null)
            {
                (Shared.Models.WorldTile[,] tiles, sbyte[,] tileHeights) = tileData.Value;
                data.Tiles = tiles;
                data.TileHeights = tileHeights;
                TileCollisionGenerator.BuildCollision(
                    tiles,
                    tileHeights,
                    collisionGroup,
                    0,
                    0,
                    tiledMap.HorizontalTiles,
                    tiledMap.VerticalTiles);
            }
        }

        AddServerEntitySpawnData(mapId, deserializer, world, data);
        return data;
    }

    /// <summary>
    /// Turns each doodad that has metadata into a spawn entry. The base entity is found by the GUID
    /// in Item3; when it is missing, the doodad is warned about and skipped. Terrain segments take
    /// precedence over interactables, and everything else spawns as decoration. Interactables also
    /// get their collision shapes added to a group sized by their count.
    /// </summary>
    private static void AddServerEntitySpawnData(string mapId, CandideDeserializer deserializer, World world, ServerWorldData data)
    {
        var complexCount = 0;
        var interactableCount = 0;
        foreach (var doodad in world.Doodads)
        {
            // The metadata tuple holds the doodad name, path, base GUID, base name, name and data
            // name. The last three are only used in the missing-doodad warning.
            if (deserializer.GetExtraData(doodad) is ValueTuple<string, string, Guid, string, string, string> metadata &&
                metadata.Item1 != null)
            {
                if (metadata.Item3 == default(Guid) ||
                    !ServerEntityDataManager.EntitySystems.TryGetValue(metadata.Item3, out var entitySystem))
                {
                    LogWarning($"Could not find base doodad '{metadata.Item4}/{metadata.Item5}/{metadata.Item6}' when loading map '{mapId}'.");
                    continue;
                }

                var spawnType = ServerEntitySpawnData.EntitySpawnType.Decoration;
                // Only the first entity mask of the base system decides the spawn type.
                var baseEntity = entitySystem.Mask[0];
                if (baseEntity.HasFlags(Component.TerrainSegment))
                {
                    complexCount++;
                    spawnType = ServerEntitySpawnData.EntitySpawnType.TerrainSegment;
                }
                else if (baseEntity.HasFlags(Component.Interactable))
                {
                    interactableCount++;
                    spawnType = ServerEntitySpawnData.EntitySpawnType.Interactable;
                }

                data.EntitySpawnData.Add(new ServerEntitySpawnData
                {
                    Position = doodad.Position.ToXzy(),
                    BaseId = metadata.Item3,
                    UniqueId = doodad.UniqueId,
                    Direction = doodad.Direction,
                    Parameters = doodad.ServerControllerParameters != null ? doodad.ServerControllerParameters.Dictionary : null,
                    SpawnType = spawnType,
                    Script = doodad.OnLoadScript,
                    FrameOverride = doodad.FrameOverride
                });
            }
        }

        // ComplexEntitiesCount counts terrain segments only.
        data.ComplexEntitiesCount = complexCount;
        var entityTerrainGroup = new CollisionTerrainGroup(interactableCount);
        data.EntityTerrainGroup = entityTerrainGroup;
        if (interactableCount <= 0)
            return;

        // A second pass adds collision for interactables, splitting each spawn position into a 2D
        // point and a Z height.
        foreach (var spawnData in data.EntitySpawnData)
        {
            if (spawnData.SpawnType != ServerEntitySpawnData.EntitySpawnType.Interactable ||
                !ServerEntityDataManager.EntitySystems.TryGetValue(spawnData.BaseId, out var entityData))
                continue;

            // Only the base entity's first collision component is used.
            var collisionComponent = entityData.CollisionComponent[0];
            entityTerrainGroup.Add(collisionComponent.Shape, spawnData.Position.ToVector2(), spawnData.Position.Z,
                collisionComponent.CollisionGroupMask);
        }
    }

    /// <summary>
    /// Temporarily points the shared content loader at the map's content root, with backup content
    /// preferred. The previous path, preference and graphics device are restored in finally, even
    /// when the action throws. Without a content root, the action runs with the settings unchanged.
    /// </summary>
    private static T WithContentRoot<T>(MapRegistration registration, Func<T> action)
    {
        var previousContentPath = CandideCreator.Shared.Content.BackupContentPath;
        var previousPreferBackup = CandideCreator.Shared.Content.PreferBackupContent;
        var previousGraphicsDevice = CandideCreator.Shared.Content.BackupGraphicsDevice;
        try
        {
            if (!string.IsNullOrWhiteSpace(registration.ContentRoot))
            {
                CandideCreator.Shared.Content.BackupContentPath = registration.ContentRoot;
                CandideCreator.Shared.Content.PreferBackupContent = true;
                if (Globals.GraphicsDevice != null)
                    CandideCreator.Shared.Content.BackupGraphicsDevice = Globals.GraphicsDevice;
            }

            return action();
        }
        finally
        {
            CandideCreator.Shared.Content.BackupContentPath = previousContentPath;
            CandideCreator.Shared.Content.PreferBackupContent = previousPreferBackup;
            CandideCreator.Shared.Content.BackupGraphicsDevice = previousGraphicsDevice;
        }
    }

    /// <summary>
    /// Both paths are required and must carry the matching extension. The check runs after
    /// Normalize, so relative paths are already absolute by then.
    /// </summary>
    private static void ValidateMapRegistration(string id, MapRegistrationOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.CmxPath))
            throw new ArgumentException($"Map '{id}' must define a CMX path.");
        if (string.IsNullOrWhiteSpace(options.TmxPath))
            throw new ArgumentException($"Map '{id}' must define a TMX path.");
        if (!string.Equals(Path.GetExtension(options.CmxPath), ".cmx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Map '{id}' CMX path must end with .cmx.");
        if (!string.Equals(Path.GetExtension(options.TmxPath), ".tmx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Map '{id}' TMX path must end with .tmx.");
    }

    /// <summary>
    /// A missing map may fall back only if it is a registered map or a namespaced id containing
    /// ':'. The two fallback maps themselves never qualify, so a missing fallback cannot fall back
    /// to itself.
    /// </summary>
    private static bool ShouldUseMissingMapFallbackLocked(string normalizedMapName)
    {
        if (string.IsNullOrWhiteSpace(normalizedMapName))
            return false;

        if (string.Equals(normalizedMapName, MissingExteriorMapFallback, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalizedMapName, MissingInteriorMapFallback, StringComparison.OrdinalIgnoreCase))
            return false;

        return MapRegistrations.ContainsKey(normalizedMapName) || normalizedMapName.IndexOf(':') >= 0;
    }

    /// <summary>
    /// Any id containing "interior" in any case gets MissingInteriorMapFallback; all others get
    /// MissingExteriorMapFallback. Example: "mymod:interiors/bakery" gets
    /// "maps/interiors_new/leather_1".
    /// </summary>
    private static string? GetMissingMapFallback(string normalizedMapName)
    {
        if (string.IsNullOrWhiteSpace(normalizedMapName))
            return null;

        return normalizedMapName.IndexOf("interior", StringComparison.OrdinalIgnoreCase) >= 0
            ? MissingInteriorMapFallback
            : MissingExteriorMapFallback;
    }

    /// <summary>
    /// Checks for the .cmx under the game's content path. Any exception counts as the map not
    /// existing.
    /// </summary>
    private static bool ClientContentMapExists(string mapName)
    {
        if (string.IsNullOrWhiteSpace(mapName) || string.IsNullOrWhiteSpace(Globals.ContentPath))
            return false;

        try
        {
            return File.Exists(Path.Join(Globals.ContentPath, mapName + ".cmx"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Warns once per missing map name, however many times the fallback is used.
    /// </summary>
    private static void LogMissingMapFallback(string missingMapName, string fallbackMap)
    {
        lock (Sync)
        {
            if (!MissingMapFallbackWarnings.Add(missingMapName))
                return;
        }

        LogWarning($"Missing custom map '{missingMapName}'. Using fallback map '{fallbackMap}'.");
    }

    /// <summary>
    /// Trims, turns backslashes into slashes and drops one .cmx or .tmx extension, keeping letter
    /// case. Example: " maps\mod\farm.CMX " becomes "maps/mod/farm". A blank id becomes the empty
    /// string.
    /// </summary>
    private static string NormalizeMapId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return string.Empty;

        var trimmed = id!.Trim().Replace('\\', '/');
        if (trimmed.EndsWith(".cmx", StringComparison.OrdinalIgnoreCase) ||
            trimmed.EndsWith(".tmx", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed.Substring(0, trimmed.Length - 4);

        return trimmed;
    }

    /// <summary>
    /// Trims the path and makes it absolute. A blank path becomes null, which
    /// ValidateMapRegistration then rejects for the CMX and TMX.
    /// </summary>
    private static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        return ResolvePath(path!.Trim());
    }

    /// <summary>
    /// Trims, uses forward slashes, strips leading slashes and collapses doubled slashes, so
    /// "/doodads//trees" becomes "doodads/trees". A blank value becomes the empty string.
    /// </summary>
    private static string NormalizeContentId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        value = value!.Trim().Replace('\\', '/');
        while (value.StartsWith("/", StringComparison.Ordinal))
            value = value.Substring(1);
        while (value.IndexOf("//", StringComparison.Ordinal) >= 0)
            value = value.Replace("//", "/");
        return value;
    }

    /// <summary>
    /// Replaces this class's earlier recipes and re-adds all registered ones, then syncs the
    /// player's recipe list. That sync only runs here when at least one recipe is registered.
    /// </summary>
    internal static void ApplyItemRecipes()
    {
        lock (Sync)
        {
            var recipes = new List<ItemRecipe>(ItemRecipes.Count);
            foreach (var registration in ItemRecipes.Values)
                recipes.Add(registration.Recipe);

            if (recipes.Count > 0)
            {
                foreach (var recipe in recipes)
                {
                    if (AppliedItemRecipeIds.Contains(recipe.Id))
                        ItemRecipeDataBase.ItemRecipeDataMap.Remove(recipe.Id);
                }

                ItemRecipeDataBase.AddItemRecipes(recipes);
                foreach (var recipe in recipes)
                    AppliedItemRecipeIds.Add(recipe.Id);
                ApplyPlayerRecipeUnlocks();
            }
        }
    }

    /// <summary>
    /// Brings the player's recipe list in line with the unlock rules for recipes registered here.
    /// Locked recipes are removed, and unlocked ones are added once, using the database copy when
    /// there is one. Recipes from other sources are not touched. Does nothing until the game state
    /// has a recipe list.
    /// </summary>
    internal static void ApplyPlayerRecipeUnlocks()
    {
        lock (Sync)
        {
            if (Candide.GameModels.GameState.ItemRecipes == null || Candide.GameModels.GameState.ItemRecipes.Recipes == null)
                return;

            var registeredIds = new HashSet<string>(StringComparer.Ordinal);
            var unlockedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var registration in ItemRecipes.Values)
            {
                if (registration.Recipe == null || string.IsNullOrWhiteSpace(registration.Recipe.Id))
                    continue;

                registeredIds.Add(registration.Recipe.Id);
                if (IsRecipeUnlocked(registration))
                    unlockedIds.Add(registration.Recipe.Id);
            }

            var playerRecipes = Candide.GameModels.GameState.ItemRecipes.Recipes;
            // Iterates backwards, so RemoveAt does not shift entries that have not been visited
            // yet.
            for (var i = playerRecipes.Count - 1; i >= 0; i--)
            {
                var recipe = playerRecipes[i];
                if (recipe == null || string.IsNullOrWhiteSpace(recipe.Id))
                    continue;
                if (registeredIds.Contains(recipe.Id) && !unlockedIds.Contains(recipe.Id))
                    playerRecipes.RemoveAt(i);
            }

            var existingIds = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < playerRecipes.Count; i++)
            {
                var recipe = playerRecipes[i];
                if (recipe != null && !string.IsNullOrWhiteSpace(recipe.Id))
                    existingIds.Add(recipe.Id);
            }

            foreach (var registration in ItemRecipes.Values)
            {
                if (!IsRecipeUnlocked(registration))
                    continue;

                // Prefers the database instance, so the player list holds the same object as the
                // database. The registration's own recipe is the fallback.
                var canonicalRecipe = ItemRecipeDataBase.GetItemRecipeOrNull(registration.Recipe.Id) ?? registration.Recipe;
                if (canonicalRecipe == null || string.IsNullOrWhiteSpace(canonicalRecipe.Id))
                    continue;

                // existingIds stops a recipe the player already has from being added a second
                // time.
                if (!existingIds.Add(canonicalRecipe.Id))
                    continue;

                playerRecipes.Add(canonicalRecipe);
            }
        }
    }

    /// <summary>
    /// Precedence is an explicit Unlock or Lock override, then UnlockedByDefault, then the
    /// conditions in order. The first true condition unlocks; a throwing condition is logged and
    /// treated as false. Example: a recipe locked by default with a world-flag condition unlocks
    /// once the flag is set, unless Lock was called.
    /// </summary>
    private static bool IsRecipeUnlocked(ItemRecipeRegistration registration)
    {
        if (registration.UnlockOverride.HasValue)
            return registration.UnlockOverride.Value;
        if (registration.UnlockedByDefault)
            return true;

        var conditions = registration.UnlockConditions;
        for (var i = 0; i < conditions.Count; i++)
        {
            try
            {
                if (conditions[i]())
                    return true;
            }
            catch (Exception ex)
            {
                LogWarning(registration.Source, $"Recipe unlock condition for '{registration.Recipe.Id}' failed: {ex.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces this class's earlier shops, then replays every item addition into whatever shop
    /// holds that id, including game shops.
    /// </summary>
    internal static void ApplyShops()
    {
        lock (Sync)
        {
            if (ShopRegistrations.Count > 0)
            {
                var shops = new List<Shop>(ShopRegistrations.Count);
                foreach (var registration in ShopRegistrations.Values)
                    shops.Add(registration.Shop);

                foreach (var shop in shops)
                {
                    if (AppliedShopIds.Contains(shop.Id))
                        ShopDataBase.ShopDataMap.Remove(shop.Id);
                }

                ShopDataBase.AddData(shops);
                foreach (var shop in shops)
                    AppliedShopIds.Add(shop.Id);
            }

            for (var i = 0; i < ShopItems.Count; i++)
            {
                var registration = ShopItems[i];
                var shop = ShopDataBase.GetShopOrNull(registration.ShopId);
                if (shop == null)
                {
                    LogWarning($"Cannot add item '{registration.ItemId}' to missing shop '{registration.ShopId}'.");
                    continue;
                }

                shop.ItemIds = AddUnique(shop.ItemIds, registration.ItemId);
            }
        }
    }

    /// <summary>
    /// Returns the same array when the value is already present (ordinal comparison). Otherwise
    /// returns a new array one longer, with the value last. A null or empty array gives a
    /// one-element array.
    /// </summary>
    private static string[] AddUnique(string[]? values, string value)
    {
        if (values == null || values.Length == 0)
            return new[] { value };

        for (var i = 0; i < values.Length; i++)
        {
            if (string.Equals(values[i], value, StringComparison.Ordinal))
                return values;
        }

        var result = new string[values.Length + 1];
        Array.Copy(values, result, values.Length);
        result[result.Length - 1] = value;
        return result;
    }

    /// <summary>
    /// Each registered effect becomes a SpellDataModel that uses the shared custom spell type and
    /// carries its own id as the script in ScriptedSpellArgs. At cast time, the custom spell types
    /// use that script to find the registration. Duration is clamped to at least 0, and hits are
    /// set to Friendly.
    /// </summary>
    internal static void ApplySpells()
    {
        lock (Sync)
        {
            if (!SharedContentReady || SpellRegistrations.Count == 0)
                return;

            var spells = new List<SpellDataModel>(SpellRegistrations.Count);
            foreach (var registration in SpellRegistrations.Values)
            {
                spells.Add(new SpellDataModel
                {
                    Id = registration.Id,
                    DisplayName = string.IsNullOrEmpty(registration.DisplayName)
                        ? null
                        : SpellNameKey(registration.Id),
                    SpellTypeId = CustomEffectSpellTypeId,
                    SpellDuration = Math.Max(0, registration.Options.SpellDuration),
                    CastSoundEffect = registration.Options.CastSoundEffect,
                    SpellTypeArgs = new ScriptedSpellArgs
                    {
                        Script = registration.Id
                    },
                    CanHit = ProjectileHitFlags.Friendly
                });
            }

            foreach (var spell in spells)
            {
                if (AppliedSpellIds.Contains(spell.Id))
                    SpellDataBase.DataMap.Remove(spell.Id);
            }

            SpellDataBase.AddData(spells);
            foreach (var spell in spells)
                AppliedSpellIds.Add(spell.Id);
        }
    }

    /// <summary>
    /// Installs the single client spell type used by every custom effect. The old entry is removed
    /// and a fresh one added on each call, leaving one entry under the id.
    /// </summary>
    internal static void ApplyClientSpells()
    {
        lock (Sync)
        {
            if (!ClientContentReady || SpellRegistrations.Count == 0)
                return;

            Candide.Database.SpellTypesDataBase.SpellTypeDataMap.Remove(CustomEffectSpellTypeId);
            Candide.Database.SpellTypesDataBase.AddSpellTypes(new List<Candide.Data.SpellTypeData>
            {
                new Candide.Data.SpellTypeData
                {
                    Id = CustomEffectSpellTypeId,
                    Spell = new CustomClientEffectSpell()
                }
            });
        }
    }

    /// <summary>
    /// Server counterpart, which installs CustomServerEffectSpell under the same shared id.
    /// </summary>
    internal static void ApplyServerSpells()
    {
        lock (Sync)
        {
            if (!ServerContentReady || SpellRegistrations.Count == 0)
                return;

            CandideServer.Database.ServerSpellTypesDataBase.ServerSpellTypeDataMap.Remove(CustomEffectSpellTypeId);
            CandideServer.Database.ServerSpellTypesDataBase.AddSpellTypes(new List<CandideServer.Data.DataModels.ServerSpellTypeData>
            {
                new CandideServer.Data.DataModels.ServerSpellTypeData
                {
                    Id = CustomEffectSpellTypeId,
                    Spell = new CustomServerEffectSpell()
                }
            });
        }
    }

    private static string SpellNameKey(string id)
    {
        return id + "*spell:name";
    }

    /// <summary>
    /// Spell type id shared by all custom effects, on both client and server.
    /// </summary>
    internal const string CustomEffectSpellTypeId = "romestead_content_framework:spelltype:custom_effect";

    /// <summary>
    /// Maps a cast's spell type args back to a registration through the Script field. Other args
    /// types, blank scripts and unknown ids give null.
    /// </summary>
    private static SpellRegistration? GetSpellRegistration(object? spellTypeArgs)
    {
        var scriptedArgs = spellTypeArgs as ScriptedSpellArgs;
        if (scriptedArgs == null || string.IsNullOrWhiteSpace(scriptedArgs.Script))
            return null;

        lock (Sync)
        {
            return SpellRegistrations.TryGetValue(scriptedArgs.Script!, out var registration) ? registration : null;
        }
    }

    /// <summary>
    /// Client-only, with the same graphics prerequisites as icons. Each pass builds a new
    /// animation, loading a new texture, for every registration, then replaces this class's earlier
    /// entries.
    /// </summary>
    internal static void ApplyVfx()
    {
        lock (Sync)
        {
            if (!ClientContentReady || VfxRegistrations.Count == 0)
                return;

            if (Globals.GraphicsDevice == null || CandideCreator.Shared.Content.DefaultNormalMap == null || CandideCreator.Shared.Content.DefaultMetalMap == null)
            {
                LogWarning("Cannot apply custom VFX before client graphics content is ready.");
                return;
            }

            CandideCreator.Shared.Content.BackupGraphicsDevice = Globals.GraphicsDevice;
            var animations = new List<VfxSpritesAnimationModel>(VfxRegistrations.Count);
            foreach (var registration in VfxRegistrations.Values)
            {
                var animation = BuildVfxAnimation(registration);
                if (animation != null)
                    animations.Add(animation);
            }

            if (animations.Count == 0)
                return;

            foreach (var animation in animations)
            {
                if (AppliedVfxIds.Contains(animation.Id))
                    VfxSpritesAnimationDataBase.AnimationDataMap.Remove(animation.Id);
            }

            VfxSpritesAnimationDataBase.AddVfxSpriteAnimations(animations);
            foreach (var animation in animations)
                AppliedVfxIds.Add(animation.Id);
        }
    }

    /// <summary>
    /// Validates the options, loads the sheet and builds one animation frame per sprite; frame
    /// index i shows sheet frame FirstFrame + i. Example: a 128x64 sheet of 32x32 sprites has 4
    /// columns and 2 rows, 8 frames in all. FirstFrame 6 with FrameCount 3 would need frame 8, so
    /// it is rejected and the texture disposed.
    /// </summary>
    private static VfxSpritesAnimationModel? BuildVfxAnimation(VfxRegistration registration)
    {
        var options = registration.Options;
        if (string.IsNullOrWhiteSpace(options.Path))
        {
            LogWarning($"Cannot register VFX '{registration.Id}' without a PNG path.");
            return null;
        }
        if (options.SpriteWidth <= 0 || options.SpriteHeight <= 0 || options.FrameCount <= 0 || options.FrameDuration <= 0)
        {
            LogWarning($"Cannot register VFX '{registration.Id}' with invalid frame settings.");
            return null;
        }

        var path = ResolvePath(options.Path!);
        if (!File.Exists(path))
        {
            LogWarning($"Cannot register VFX '{registration.Id}' because '{path}' does not exist.");
            return null;
        }

        Texture2D texture;
        try
        {
            texture = Texture2D.FromFile(Globals.GraphicsDevice, path);
            texture.Name = registration.Id;
        }
        catch (Exception ex)
        {
            LogWarning($"Cannot load VFX '{registration.Id}' from '{path}': {ex.Message}");
            return null;
        }

        // Integer division ignores partial rows and columns, and a sheet smaller than one sprite
        // still counts as one.
        var columns = Math.Max(1, texture.Width / options.SpriteWidth);
        var rows = Math.Max(1, texture.Height / options.SpriteHeight);
        var maximumFrameCount = columns * rows;
        var lastFrame = options.FirstFrame + options.FrameCount - 1;
        if (options.FirstFrame < 0 || lastFrame >= maximumFrameCount)
        {
            texture.Dispose();
            LogWarning($"Cannot register VFX '{registration.Id}' because frames {options.FirstFrame}-{lastFrame} are outside '{path}'.");
            return null;
        }

        var spriteSheet = new CandideCreator.Shared.Graphics.SpriteSheet(
            texture,
            CandideCreator.Shared.Content.DefaultNormalMap,
            CandideCreator.Shared.Content.DefaultMetalMap,
            options.SpriteWidth,
            options.SpriteHeight);
        var frames = new VfxSpritesAnimationFrame[options.FrameCount];
        for (var frameIndex = 0; frameIndex < options.FrameCount; frameIndex++)
        {
            frames[frameIndex] = new VfxSpritesAnimationFrame
            {
                Duration = options.FrameDuration,
                Sprites = new VfxSpritesAnimationSprite[]
                {
                    new VfxSpritesAnimationSprite
                    {
                        SpriteSheetIndex = 0,
                        Frame = options.FirstFrame + frameIndex,
                        Offset = options.Offset,
                        Opacity = options.Opacity,
                        Scale = options.Scale,
                        Angle = 0,
                        Flip = false,
                        Is3D = options.Is3D,
                        IsHorizontalPlane = options.IsHorizontalPlane
                    }
                }
            };
        }

        return new VfxSpritesAnimationModel
        {
            Id = registration.Id,
            SpriteSheets = new CandideCreator.Shared.Graphics.SpriteSheet[]
            {
                spriteSheet
            },
            Frames = frames
        };
    }

    /// <summary>
    /// Points recipe names and descriptions at their keys when text was registered, then replaces
    /// this class's earlier entries in one batch.
    /// </summary>
    internal static void ApplyWorkRecipes()
    {
        lock (Sync)
        {
            var recipes = new List<WorkRecipeModel>(WorkRecipeRegistrations.Count);
            foreach (var registration in WorkRecipeRegistrations.Values)
            {
                if (!string.IsNullOrEmpty(registration.Name))
                    registration.Recipe.Name = $"{registration.Recipe.Id}*work_recipe:name";
                if (!string.IsNullOrEmpty(registration.Description))
                    registration.Recipe.Description = $"{registration.Recipe.Id}*work_recipe:description";
                recipes.Add(registration.Recipe);
            }

            if (recipes.Count > 0)
            {
                foreach (var recipe in recipes)
                {
                    if (AppliedWorkRecipeIds.Contains(recipe.Id))
                        WorkRecipeDataBase.DataMap.Remove(recipe.Id);
                }

                WorkRecipeDataBase.AddRecipes(recipes);
                foreach (var recipe in recipes)
                    AppliedWorkRecipeIds.Add(recipe.Id);
            }
        }
    }

    /// <summary>
    /// Adds every recipe to its "jobId:level" groups, creating an empty group when the game lacks
    /// one. AddWorkRecipeToGroup removes the recipe first, so repeated passes leave a single copy.
    /// When a recipe lists several placements for the same group, the last one decides its
    /// position.
    /// </summary>
    internal static void ApplyWorkRecipeGroups()
    {
        if (!AreWorkRecipeGroupsReady())
            return;

        lock (Sync)
        {
            foreach (var registration in WorkRecipeRegistrations.Values)
            {
                var levelGroups = registration.JobGroups;
                for (var i = 0; i < levelGroups.Count; i++)
                {
                    var levelGroup = levelGroups[i];
                    var groupId = levelGroup.GetGroupId();
                    var group = CandideServer.Database.WorkRecipeGroupDataBase.GetRecipesOrNull(groupId);
                    if (group == null)
                    {
                        group = new CandideServer.Database.WorkRecipeGroupData
                        {
                            Id = groupId,
                            RecipeIds = Array.Empty<string>()
                        };
                        CandideServer.Database.WorkRecipeGroupDataBase.AddRecipeGroups(
                            new List<CandideServer.Database.WorkRecipeGroupData> { group });
                    }

                    group.RecipeIds = AddWorkRecipeToGroup(group.RecipeIds, registration.Recipe.Id, levelGroup.Placement);
                }
            }
        }
    }

    /// <summary>
    /// Server-only. Builds (recipe, job) pairs under the lock and unlocks them after it is
    /// released, each in its own try block.
    /// </summary>
    internal static void ApplyWorkRecipeUnlocks()
    {
        if (!IsServerContentReady())
            return;

        var unlocks = new List<WorkRecipeJobUnlock>();
        lock (Sync)
        {
            foreach (var registration in WorkRecipeRegistrations.Values)
            {
                var jobIds = registration.UnlockJobIds;
                for (var i = 0; i < jobIds.Count; i++)
                    unlocks.Add(new WorkRecipeJobUnlock(registration.Recipe.Id, jobIds[i]));
            }
        }

        for (var i = 0; i < unlocks.Count; i++)
        {
            var unlock = unlocks[i];
            if (string.IsNullOrWhiteSpace(unlock.RecipeId) || string.IsNullOrWhiteSpace(unlock.JobId))
                continue;

            try
            {
                CandideServer.ServerManagers.WorkRecipesServerManager.AddRecipe(unlock.RecipeId, unlock.JobId, true);
            }
            catch (Exception ex)
            {
                LogWarning($"Cannot unlock work recipe '{unlock.RecipeId}' for job '{unlock.JobId}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Removes any existing copy of the recipe, then inserts it at the start, before or after an
    /// anchor, or at the end; a missing anchor falls back to the end. Example: ["a","b","c"] with
    /// After("b") gives ["a","b","x","c"], and Before("z") gives ["a","b","c","x"].
    /// </summary>
    private static string[] AddWorkRecipeToGroup(string[]? values, string recipeId, WorkRecipePlacement placement)
    {
        var recipeIds = values == null ? new List<string>() : new List<string>(values);
        for (var i = recipeIds.Count - 1; i >= 0; i--)
        {
            if (string.Equals(recipeIds[i], recipeId, StringComparison.Ordinal))
                recipeIds.RemoveAt(i);
        }

        var insertIndex = recipeIds.Count;
        if (placement.Kind == WorkRecipePlacementKind.Start)
        {
            insertIndex = 0;
        }
        else if (placement.Kind == WorkRecipePlacementKind.Before)
        {
            // The anchor is searched after the removal, so anchoring a recipe to itself falls back
            // to the end.
            var anchorIndex = IndexOf(recipeIds, placement.AnchorRecipeId);
            if (anchorIndex >= 0)
                insertIndex = anchorIndex;
        }
        else if (placement.Kind == WorkRecipePlacementKind.After)
        {
            var anchorIndex = IndexOf(recipeIds, placement.AnchorRecipeId);
            if (anchorIndex >= 0)
                insertIndex = anchorIndex + 1;
        }

        recipeIds.Insert(insertIndex, recipeId);
        return recipeIds.ToArray();
    }

    /// <summary>
    /// Ordinal search that returns -1 when the value is absent, including a null value when no
    /// entry is null.
    /// </summary>
    private static int IndexOf(List<string> values, string? value)
    {
        for (var i = 0; i < values.Count; i++)
        {
            if (string.Equals(values[i], value, StringComparison.Ordinal))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// None means no automatic production. AutomaticDaily runs the ProduceItemEveryDays schedules.
    /// WorkerJob uses the worker tick rate and quality modifier.
    /// </summary>
    public enum StandardBuildingProductionMode
    {
        None,
        AutomaticDaily,
        WorkerJob
    }

    /// <summary>
    /// Where AddWorkRecipeToGroup puts a recipe within a group.
    /// </summary>
    internal enum WorkRecipePlacementKind
    {
        End,
        Start,
        Before,
        After
    }

    /// <summary>
    /// Public entry for buildings, constructions and catalog content. Each method validates, stores
    /// under Sync and records display strings. It then reapplies localization and, once shared
    /// content is ready, reapplies all building content.
    /// </summary>
    public sealed class BuildingContentRegistry
    {
        /// <summary>
        /// Builds and validates the options, then stores a clone with the calling mod as its
        /// source. It then registers a building type whose controller is a
        /// StandardBuildingController, so the building hooks reach this registration.
        /// </summary>
        public void RegisterStandardType(string id, string name, Action<StandardBuildingBehaviorOptions> configure)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Building type id cannot be empty.", nameof(id));
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            var options = new StandardBuildingBehaviorOptions();
            configure(options);
            options.Validate(id);

            var source = RomesteadContent.GetRegistrationSource();
            lock (RomesteadContent.Sync)
            {
                RomesteadContent.StandardBuildingBehaviors[id] =
                    new RomesteadContent.StandardBuildingBehaviorRegistration(id, options.Clone(), source);
            }

            RegisterType(new BuildingTypeData
            {
                Id = id,
                Name = $"{id}*building_type:name",
                CreateController = building => new StandardBuildingController(building)
            }, name);
        }

        /// <summary>
        /// ConstructionIds must be non-null; its contents are not checked here.
        /// </summary>
        public void RegisterConstructionGroup(ConstructionsGroupData group)
        {
            if (group == null)
                throw new ArgumentNullException(nameof(group));
            if (string.IsNullOrWhiteSpace(group.Id))
                throw new ArgumentException("Construction group id cannot be empty.", nameof(group));
            if (group.ConstructionIds == null)
                throw new ArgumentException("Construction group must define ConstructionIds.", nameof(group));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.ConstructionGroupRegistrations[group.Id] =
                    new RomesteadContent.ConstructionGroupRegistration(group);
            }

            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyBuildings();
        }

        /// <summary>
        /// Name and description are stored as strings under the resource key format. The resource
        /// object itself is not changed.
        /// </summary>
        public void RegisterConstructionResource(
            ConstructionResourceDataModel resource,
            string? name = null,
            string? description = null)
        {
            if (string.IsNullOrWhiteSpace(resource.Id))
                throw new ArgumentException("Construction resource id cannot be empty.", nameof(resource));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.ConstructionResourceRegistrations[resource.Id] =
                    new RomesteadContent.ConstructionResourceRegistration(resource);
                if (!string.IsNullOrEmpty(name))
                    RomesteadContent.Strings[RomesteadContent.ConstructionResourceNameKey(resource.Id)] = name;
                if (!string.IsNullOrEmpty(description))
                    RomesteadContent.Strings[RomesteadContent.ConstructionResourceDescriptionKey(resource.Id)] = description;
            }

            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyBuildings();
        }

        public void RegisterCraftingStation(CraftingStationData station, string? name = null)
        {
            if (station == null)
                throw new ArgumentNullException(nameof(station));
            if (string.IsNullOrWhiteSpace(station.Id))
                throw new ArgumentException("Crafting station id cannot be empty.", nameof(station));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.CraftingStationRegistrations[station.Id] =
                    new RomesteadContent.CraftingStationRegistration(station);
                if (!string.IsNullOrEmpty(name))
                    RomesteadContent.Strings[RomesteadContent.CraftingStationNameKey(station.Id)] = name;
            }

            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyBuildings();
        }

        public void RegisterDecoration(Shared.Data.Decorations.DecorationData decoration)
        {
            if (decoration == null)
                throw new ArgumentNullException(nameof(decoration));
            if (string.IsNullOrWhiteSpace(decoration.Id))
                throw new ArgumentException("Decoration id cannot be empty.", nameof(decoration));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.DecorationRegistrations[decoration.Id] =
                    new RomesteadContent.DecorationRegistration(decoration);
            }

            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyBuildings();
        }

        /// <summary>
        /// Only the description key is written onto the furniture object. The name key is only
        /// stored as a string.
        /// </summary>
        public void RegisterFurniture(
            Shared.Data.Furniture.FurnitureData furniture,
            string? name = null,
            string? description = null)
        {
            if (furniture == null)
                throw new ArgumentNullException(nameof(furniture));
            if (string.IsNullOrWhiteSpace(furniture.Id))
                throw new ArgumentException("Furniture id cannot be empty.", nameof(furniture));
            if (furniture.Rotations == null)
                throw new ArgumentException("Furniture must define Rotations.", nameof(furniture));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.FurnitureRegistrations[furniture.Id] =
                    new RomesteadContent.FurnitureRegistration(furniture);
                if (!string.IsNullOrEmpty(name))
                    RomesteadContent.Strings[RomesteadContent.FurnitureNameKey(furniture.Id)] = name;
                if (!string.IsNullOrEmpty(description))
                {
                    furniture.DescriptionKey = RomesteadContent.FurnitureDescriptionKey(furniture.Id);
                    RomesteadContent.Strings[RomesteadContent.FurnitureDescriptionKey(furniture.Id)] = description;
                }
            }

            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyBuildings();
        }

        /// <summary>
        /// The name is stored under the building type key, and ApplyBuildingTypesLocked later
        /// points the type's Name at that key.
        /// </summary>
        public void RegisterType(BuildingTypeData buildingType, string? name = null)
        {
            if (buildingType == null)
                throw new ArgumentNullException(nameof(buildingType));
            if (string.IsNullOrWhiteSpace(buildingType.Id))
                throw new ArgumentException("Building type id cannot be empty.", nameof(buildingType));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.BuildingTypeRegistrations[buildingType.Id] =
                    new RomesteadContent.BuildingTypeRegistration(buildingType, name);
                if (!string.IsNullOrEmpty(name))
                    RomesteadContent.Strings[RomesteadContent.BuildingTypeNameKey(buildingType.Id)] = name;
            }

            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyBuildings();
        }

        /// <summary>
        /// Logistics defaults are copied from an already registered standard type before the
        /// building is stored.
        /// </summary>
        public void RegisterBuilding(BuildingData building)
        {
            if (building == null)
                throw new ArgumentNullException(nameof(building));
            if (string.IsNullOrWhiteSpace(building.Id))
                throw new ArgumentException("Building id cannot be empty.", nameof(building));
            if (string.IsNullOrWhiteSpace(building.BuildingTypeId))
                throw new ArgumentException("Building type id cannot be empty.", nameof(building));

            RomesteadContent.ApplyStandardBuildingDefaults(building);

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.BuildingRegistrations[building.Id] = new RomesteadContent.BuildingRegistration(building);
            }

            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyBuildings();
        }

        /// <summary>
        /// Convenience overload; constructions are unlocked by default unless unlockedByDefault is
        /// false.
        /// </summary>
        public void RegisterConstruction(
            ConstructionModel construction,
            string? name = null,
            string? description = null,
            bool unlockedByDefault = true)
        {
            RegisterConstruction(construction, options =>
            {
                options.Name = name;
                options.Description = description;
                options.UnlockedByDefault = unlockedByDefault;
            });
        }

        /// <summary>
        /// The construction is validated and defaulted in place, then stored, and its names point
        /// at their keys at once. UnlockedByDefault true adds the id to the default set and false
        /// removes it. Removal only stops later unlock passes; it does not relock a construction
        /// already unlocked in the run.
        /// </summary>
        public void RegisterConstruction(ConstructionModel construction, Action<ConstructionRegistrationOptions> configure)
        {
            if (construction == null)
                throw new ArgumentNullException(nameof(construction));
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));
            if (string.IsNullOrWhiteSpace(construction.Id))
                throw new ArgumentException("Construction id cannot be empty.", nameof(construction));

            var options = new ConstructionRegistrationOptions();
            configure(options);
            RomesteadContent.ValidateConstruction(construction);
            lock (RomesteadContent.Sync)
            {
                RomesteadContent.ConstructionRegistrations[construction.Id] =
                    new RomesteadContent.ConstructionRegistration(construction, options);
                if (!string.IsNullOrEmpty(options.Name))
                {
                    construction.Name = RomesteadContent.ConstructionNameKey(construction.Id);
                    RomesteadContent.Strings[RomesteadContent.ConstructionNameKey(construction.Id)] = options.Name;
                }
                if (!string.IsNullOrEmpty(options.Description))
                {
                    construction.Description = RomesteadContent.ConstructionDescriptionKey(construction.Id);
                    RomesteadContent.Strings[RomesteadContent.ConstructionDescriptionKey(construction.Id)] = options.Description;
                }

                if (options.UnlockedByDefault)
                    RomesteadContent.DefaultUnlockedConstructionIds.Add(construction.Id);
                else
                    RomesteadContent.DefaultUnlockedConstructionIds.Remove(construction.Id);
            }

            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyBuildings();
            if (RomesteadContent.IsServerContentReady())
                RomesteadContent.ApplyConstructionUnlocks();
        }

        /// <summary>
        /// Adds the id to the default unlock set and applies it at once if the server phase is
        /// ready. The id need not be registered here, but it must be in the construction database
        /// when the unlock runs.
        /// </summary>
        public void UnlockConstruction(string constructionId)
        {
            if (string.IsNullOrWhiteSpace(constructionId))
                throw new ArgumentException("Construction id cannot be empty.", nameof(constructionId));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.DefaultUnlockedConstructionIds.Add(constructionId);
            }

            if (RomesteadContent.IsServerContentReady())
                RomesteadContent.ApplyConstructionUnlocks();
        }

        /// <summary>
        /// Only removes the id from the set; constructions already unlocked in the run stay
        /// unlocked.
        /// </summary>
        public void LockConstruction(string constructionId)
        {
            if (string.IsNullOrWhiteSpace(constructionId))
                throw new ArgumentException("Construction id cannot be empty.", nameof(constructionId));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.DefaultUnlockedConstructionIds.Remove(constructionId);
            }
        }
    }

    /// <summary>
    /// Mutable builder passed to RegisterStandardType's configure callback. Automatic production
    /// and worker jobs exclude each other, and each mode creates the inventories it needs.
    /// </summary>
    public sealed class StandardBuildingBehaviorOptions
    {
        /// <summary>
        /// Production schedules in the order added; each one is checked independently in the daily
        /// step.
        /// </summary>
        private readonly List<StandardItemProduction> productions = new();

        internal bool HasStorageInventory { get; private set; }
        internal bool HasOutputInventory { get; private set; }
        internal Shared.Models.Items.ItemFlag StorageItemFlags { get; private set; }
        internal Shared.Models.Items.ItemFlag OutputItemFlags { get; private set; }

        public BuildingLogisticsConfig? InputLogistics { get; set; }
        public BuildingLogisticsConfig? OutputLogistics { get; set; }
        public StandardBuildingProductionMode ProductionMode { get; private set; }
            = StandardBuildingProductionMode.None;
        public float WorkerJobTickRate { get; private set; } = 0.5f;
        public float WorkerQualityModifier { get; private set; } = -0.5f;

        public Action<StandardBuildingContext>? OnCreated { get; set; }
        public Action<StandardBuildingContext>? OnLoaded { get; set; }
        public Action<StandardBuildingContext>? OnNewDay { get; set; }
        public Action<StandardBuildingUpgradeContext>? OnUpgraded { get; set; }
        public Action<StandardBuildingContext>? OnRemoved { get; set; }

        internal IReadOnlyList<StandardItemProduction> Productions => productions;

        /// <summary>
        /// Also sets the default crafting-building input logistics, unless input logistics were
        /// already chosen.
        /// </summary>
        public void CreateStorageInventory(Shared.Models.Items.ItemFlag acceptedItemFlags = Shared.Models.Items.ItemFlag.None)
        {
            HasStorageInventory = true;
            StorageItemFlags = acceptedItemFlags;
            InputLogistics ??= BuildingLogisticsConfig.CraftingBuildingDefaultInput;
        }

        public void CreateOutputInventory(Shared.Models.Items.ItemFlag acceptedItemFlags = Shared.Models.Items.ItemFlag.None)
        {
            HasOutputInventory = true;
            OutputItemFlags = acceptedItemFlags;
            OutputLogistics ??= BuildingLogisticsConfig.ResourceAndItemProducingDefaultOutput;
        }

        /// <summary>
        /// Shorthand for production every day. With the default delay of 1, the first item appears
        /// when the building is one day old.
        /// </summary>
        public void ProduceItemDaily(string itemId, int amount = 1, int firstDayDelay = 1)
        {
            ProduceItemEveryDays(itemId, amount, 1, firstDayDelay);
        }

        /// <summary>
        /// Switches to automatic daily mode, ensures an output inventory and appends a schedule;
        /// several schedules may be added. The worker-mode check runs first, so calling this after
        /// UseWorkerJobs throws even with valid arguments.
        /// </summary>
        public void ProduceItemEveryDays(string itemId, int amount, int everyDays, int firstDayDelay = 1)
        {
            if (ProductionMode == StandardBuildingProductionMode.WorkerJob)
                throw new InvalidOperationException("Worker-job production and automatic timed production cannot be configured on the same standard building type.");
            if (string.IsNullOrWhiteSpace(itemId))
                throw new ArgumentException("Produced item id cannot be empty.", nameof(itemId));
            if (amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(amount), "Produced item amount must be greater than zero.");
            if (everyDays <= 0)
                throw new ArgumentOutOfRangeException(nameof(everyDays), "Production interval must be greater than zero.");
            if (firstDayDelay < 0)
                throw new ArgumentOutOfRangeException(nameof(firstDayDelay), "First production delay cannot be negative.");

            ProductionMode = StandardBuildingProductionMode.AutomaticDaily;
            if (!HasOutputInventory)
                CreateOutputInventory();
            productions.Add(new StandardItemProduction(itemId, amount, everyDays, firstDayDelay));
        }

        /// <summary>
        /// Throws if any production schedule exists. Otherwise records the tick rate and quality
        /// modifier and ensures both the storage and output inventories.
        /// </summary>
        public void UseWorkerJobs(float jobTickRate = 0.5f, float qualityModifier = -0.5f)
        {
            if (productions.Count > 0 || ProductionMode == StandardBuildingProductionMode.AutomaticDaily)
                throw new InvalidOperationException("Automatic timed production and worker-job production cannot be configured on the same standard building type.");
            if (jobTickRate <= 0)
                throw new ArgumentOutOfRangeException(nameof(jobTickRate), "Worker job tick rate must be greater than zero.");

            ProductionMode = StandardBuildingProductionMode.WorkerJob;
            WorkerJobTickRate = jobTickRate;
            WorkerQualityModifier = qualityModifier;
            if (!HasStorageInventory)
                CreateStorageInventory();
            if (!HasOutputInventory)
                CreateOutputInventory();
        }

        /// <summary>
        /// Called once after configure; it rejects production schedules without an output
        /// inventory.
        /// </summary>
        internal void Validate(string buildingTypeId)
        {
            if (productions.Count > 0 && !HasOutputInventory)
                throw new InvalidOperationException($"Standard building type '{buildingTypeId}' produces items but has no output inventory.");
        }

        /// <summary>
        /// The copy stored in the registration. The production list is copied, so adding schedules
        /// to the original later does not reach the stored copy.
        /// </summary>
        internal StandardBuildingBehaviorOptions Clone()
        {
            var clone = new StandardBuildingBehaviorOptions
            {
                HasStorageInventory = HasStorageInventory,
                HasOutputInventory = HasOutputInventory,
                StorageItemFlags = StorageItemFlags,
                OutputItemFlags = OutputItemFlags,
                InputLogistics = InputLogistics,
                OutputLogistics = OutputLogistics,
                ProductionMode = ProductionMode,
                WorkerJobTickRate = WorkerJobTickRate,
                WorkerQualityModifier = WorkerQualityModifier,
                OnCreated = OnCreated,
                OnLoaded = OnLoaded,
                OnNewDay = OnNewDay,
                OnUpgraded = OnUpgraded,
                OnRemoved = OnRemoved
            };
            clone.productions.AddRange(productions);
            return clone;
        }
    }

    /// <summary>
    /// Handle given to callbacks for one building. Its properties read live state on each access.
    /// </summary>
    public sealed class StandardBuildingContext
    {
        internal StandardBuildingContext(BuildingSimulationModel building)
        {
            Building = building;
        }

        public BuildingSimulationModel Building { get; }
        public CandideServer.Models.Buildings.BuildingInstanceModel Instance => Building.InstanceModel;
        public int Day => CandideServer.ServerSystems.TimeServerSystem.Day;
        /// <summary>
        /// Looked up through GetConstructionOrMissing, so the level comes from the instance's
        /// current construction id.
        /// </summary>
        public int UpgradeLevel => ConstructionDataBase.GetConstructionOrMissing(Instance.ConstructionId).UpgradeLevel;
        /// <summary>
        /// Null when the instance has no inventory id, or when the game state has no inventory with
        /// that id.
        /// </summary>
        public Shared.Models.Items.SharedInventoryModel? StorageInventory
            => Instance.StorageInventoryId.HasValue && CandideServer.ServerGameState.TryGetInventory(
                Instance.StorageInventoryId.Value, out var inventory) ? inventory : null;
        public Shared.Models.Items.SharedInventoryModel? OutputInventory
            => Instance.OutputInventoryId.HasValue && CandideServer.ServerGameState.TryGetInventory(
                Instance.OutputInventoryId.Value, out var inventory) ? inventory : null;

        /// <summary>
        /// Throws on a blank id or a non-positive amount. Returns false when there is no output
        /// inventory or the item id is unknown; otherwise returns what TryAddItemAmounts reports.
        /// </summary>
        public bool TryAddOutputItem(string itemId, int amount, string? auraId = null)
        {
            if (string.IsNullOrWhiteSpace(itemId))
                throw new ArgumentException("Item id cannot be empty.", nameof(itemId));
            if (amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(amount), "Item amount must be greater than zero.");
            if (!Instance.OutputInventoryId.HasValue || Shared.Data.ItemDataBase.GetItemDataOrNull(itemId) == null)
                return false;

            return CandideServer.ServerManagers.SimpleInventoryServerManager.TryAddItemAmounts(
                Instance.OutputInventoryId.Value, itemId, amount, auraId, false, null, true);
        }

        /// <summary>
        /// User state lives in the instance's Parameters under the framework prefix, next to the
        /// day keys. Example: GetState("count", "0") returns "0" until SetState("count", "3") has
        /// run.
        /// </summary>
        public string? GetState(string key, string? fallback = null)
        {
            ValidateStateKey(key);
            return Instance.Parameters != null &&
                   Instance.Parameters.TryGetValue(RomesteadContent.StandardUserStatePrefix + key, out var value)
                ? value : fallback;
        }

        /// <summary>
        /// Null values are rejected, and Parameters is created on first write.
        /// </summary>
        public void SetState(string key, string value)
        {
            ValidateStateKey(key);
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            RomesteadContent.EnsureParameters(Instance)[RomesteadContent.StandardUserStatePrefix + key] = value;
        }

        /// <summary>
        /// Returns false when there is no Parameters dictionary or no such key.
        /// </summary>
        public bool RemoveState(string key)
        {
            ValidateStateKey(key);
            return Instance.Parameters != null && Instance.Parameters.Remove(RomesteadContent.StandardUserStatePrefix + key);
        }

        private static void ValidateStateKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("State key cannot be empty.", nameof(key));
        }
    }

    /// <summary>
    /// Context passed to OnUpgraded: the building, the construction it is upgraded with and the
    /// upgraded building data.
    /// </summary>
    public sealed class StandardBuildingUpgradeContext
    {
        internal StandardBuildingUpgradeContext(
            BuildingSimulationModel building,
            ConstructionModel upgradeConstruction,
            BuildingData upgradedBuildingData)
        {
            Building = new StandardBuildingContext(building);
            UpgradeConstruction = upgradeConstruction;
            UpgradedBuildingData = upgradedBuildingData;
        }

        public StandardBuildingContext Building { get; }
        public ConstructionModel UpgradeConstruction { get; }
        public BuildingData UpgradedBuildingData { get; }
    }

    /// <summary>
    /// Stored behavior for one standard type id: a cloned options object and the mod that
    /// registered it, which warnings name.
    /// </summary>
    private sealed class StandardBuildingBehaviorRegistration
    {
        public StandardBuildingBehaviorRegistration(string id, StandardBuildingBehaviorOptions options, RegistrationSource source)
        {
            Id = id;
            Options = options;
            Source = source;
        }

        public string Id { get; }
        public StandardBuildingBehaviorOptions Options { get; }
        public RegistrationSource Source { get; }
    }

    /// <summary>
    /// One automatic schedule, with values already validated by ProduceItemEveryDays.
    /// </summary>
    internal sealed class StandardItemProduction
    {
        public StandardItemProduction(string itemId, int amount, int everyDays, int firstDayDelay)
        {
            ItemId = itemId;
            Amount = amount;
            EveryDays = everyDays;
            FirstDayDelay = firstDayDelay;
        }

        public string ItemId { get; }
        public int Amount { get; }
        public int EveryDays { get; }
        public int FirstDayDelay { get; }
    }

    private sealed class ConstructionGroupRegistration
    {
        public ConstructionGroupRegistration(ConstructionsGroupData group)
        {
            Group = group;
        }

        public ConstructionsGroupData Group { get; }
    }

    private sealed class ConstructionResourceRegistration
    {
        public ConstructionResourceRegistration(ConstructionResourceDataModel resource)
        {
            Resource = resource;
        }

        public ConstructionResourceDataModel Resource { get; }
    }

    private sealed class CraftingStationRegistration
    {
        public CraftingStationRegistration(CraftingStationData station)
        {
            Station = station;
        }

        public CraftingStationData Station { get; }
    }

    private sealed class DecorationRegistration
    {
        public DecorationRegistration(DecorationData decoration)
        {
            Decoration = decoration;
        }

        public DecorationData Decoration { get; }
    }

    private sealed class FurnitureRegistration
    {
        public FurnitureRegistration(FurnitureData furniture)
        {
            Furniture = furniture;
        }

        public FurnitureData Furniture { get; }
    }

    /// <summary>
    /// Options for RegisterConstruction; UnlockedByDefault stays true unless set otherwise.
    /// </summary>
    public sealed class ConstructionRegistrationOptions
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool UnlockedByDefault { get; set; } = true;
    }

    /// <summary>
    /// Name is kept so ApplyBuildingTypesLocked can decide whether the type's Name should point at
    /// its key.
    /// </summary>
    private sealed class BuildingTypeRegistration
    {
        public BuildingTypeRegistration(BuildingTypeData buildingType, string? name)
        {
            BuildingType = buildingType;
            Name = name;
        }

        public BuildingTypeData BuildingType { get; }
        public string? Name { get; }
    }

    private sealed class BuildingRegistration
    {
        public BuildingRegistration(BuildingData building)
        {
            Building = building;
        }

        public BuildingData Building { get; }
    }

    /// <summary>
    /// Name, Description and UnlockedByDefault are copied at registration. Name and Description are
    /// checked again in ApplyConstructionsLocked.
    /// </summary>
    private sealed class ConstructionRegistration
    {
        public ConstructionRegistration(ConstructionModel construction, ConstructionRegistrationOptions options)
        {
            Construction = construction;
            Name = options.Name;
            Description = options.Description;
            UnlockedByDefault = options.UnlockedByDefault;
        }

        public ConstructionModel Construction { get; }
        public string? Name { get; }
        public string? Description { get; }
        public bool UnlockedByDefault { get; }
    }

    /// <summary>
    /// Drop tables and drop additions are stored until the server phase, and applied at once after
    /// it. Registering an id again replaces its model.
    /// </summary>
    public sealed class DropTableContentRegistry
    {
        public void Register(string id, DropTableModel model)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Drop table id cannot be empty.", nameof(id));
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.DropTables[id] = new RomesteadContent.DropTableRegistration(id, model);
            }

            if (RomesteadContent.IsServerContentReady())
                RomesteadContent.ApplyDropTables();
        }

        /// <summary>
        /// Additions are kept in a list, and the same item added twice is merged only once by
        /// AddDrop.
        /// </summary>
        public void AddItem(string dropTableId, DropTableItemSpawnModel item)
        {
            if (string.IsNullOrWhiteSpace(dropTableId))
                throw new ArgumentException("Drop table id cannot be empty.", nameof(dropTableId));
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.DropTableItems.Add(new RomesteadContent.DropTableItemRegistration(dropTableId, item));
            }

            if (RomesteadContent.IsServerContentReady())
                RomesteadContent.ApplyDropTables();
        }
    }

    private sealed class DropTableRegistration
    {
        public DropTableRegistration(string id, DropTableModel model)
        {
            Id = id;
            Model = model;
        }

        public string Id { get; }
        public DropTableModel Model { get; }
    }

    private sealed class DropTableItemRegistration
    {
        public DropTableItemRegistration(string dropTableId, DropTableItemSpawnModel item)
        {
            DropTableId = dropTableId;
            Item = item;
        }

        public string DropTableId { get; }
        public DropTableItemSpawnModel Item { get; }
    }

    /// <summary>
    /// The shortcuts build the same options as Register, and each registration replaces the
    /// previous one for that id.
    /// </summary>
    public sealed class IconContentRegistry
    {
        /// <summary>
        /// Uses the whole PNG, scaled to all four sizes.
        /// </summary>
        public void RegisterPng(string id, string path)
        {
            Register(id, icon => icon.UsePng(path));
        }

        /// <summary>
        /// For square sprites; the chosen frame is cut from the sheet and scaled to all four sizes.
        /// </summary>
        public void RegisterSpriteSheetPng(string id, string path, int spriteSize, int frame = 0)
        {
            RegisterSpriteSheetPng(id, path, spriteSize, spriteSize, frame);
        }

        public void RegisterSpriteSheetPng(string id, string path, int spriteWidth, int spriteHeight, int frame = 0)
        {
            Register(id, icon => icon.UseSpriteSheetPng(path, spriteWidth, spriteHeight, frame));
        }

        /// <summary>
        /// The options are cloned before storing, so changing them after this call has no effect.
        /// </summary>
        public void Register(string id, Action<IconRegistrationOptions> configure)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Icon id cannot be empty.", nameof(id));
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            var options = new IconRegistrationOptions();
            configure(options);
            lock (RomesteadContent.Sync)
            {
                RomesteadContent.IconRegistrations[id] = new RomesteadContent.IconRegistration(id, options.Clone());
            }

            if (RomesteadContent.IsClientContentReady())
                RomesteadContent.ApplyIcons();
        }
    }

    /// <summary>
    /// Four size slots with defaults of 16, 24, 32 and 96 pixels. A slot stays unused until a path
    /// is set.
    /// </summary>
    public sealed class IconRegistrationOptions
    {
        public IconVariantRegistration Small { get; } = new(16, 16);
        public IconVariantRegistration Medium { get; } = new(24, 24);
        public IconVariantRegistration Large { get; } = new(32, 32);
        public IconVariantRegistration Huge { get; } = new(96, 96);

        /// <summary>
        /// Each slot is set to scale the whole image to its size, using frame 0.
        /// </summary>
        public void UsePng(string path)
        {
            Small.SetScaledFull(path, 16, 16);
            Medium.SetScaledFull(path, 24, 24);
            Large.SetScaledFull(path, 32, 32);
            Huge.SetScaledFull(path, 96, 96);
        }

        public void UseSpriteSheetPng(string path, int spriteSize, int frame = 0)
        {
            UseSpriteSheetPng(path, spriteSize, spriteSize, frame);
        }

        /// <summary>
        /// Each slot cuts the given frame from the sheet and scales it to its own size.
        /// </summary>
        public void UseSpriteSheetPng(string path, int spriteWidth, int spriteHeight, int frame = 0)
        {
            Small.SetScaled(path, spriteWidth, spriteHeight, 16, 16, frame);
            Medium.SetScaled(path, spriteWidth, spriteHeight, 24, 24, frame);
            Large.SetScaled(path, spriteWidth, spriteHeight, 32, 32, frame);
            Huge.SetScaled(path, spriteWidth, spriteHeight, 96, 96, frame);
        }

        /// <summary>
        /// The Set* methods use the sheet without scaling: the sprite size is both the frame size
        /// and the displayed size.
        /// </summary>
        public void SetSmall(string path, int spriteWidth = 16, int spriteHeight = 16, int frame = 0)
        {
            Small.Set(path, spriteWidth, spriteHeight, frame);
        }

        public void SetMedium(string path, int spriteWidth = 24, int spriteHeight = 24, int frame = 0)
        {
            Medium.Set(path, spriteWidth, spriteHeight, frame);
        }

        public void SetLarge(string path, int spriteWidth = 32, int spriteHeight = 32, int frame = 0)
        {
            Large.Set(path, spriteWidth, spriteHeight, frame);
        }

        public void SetHuge(string path, int spriteWidth = 96, int spriteHeight = 96, int frame = 0)
        {
            Huge.Set(path, spriteWidth, spriteHeight, frame);
        }

        internal IconRegistrationOptions Clone()
        {
            var clone = new IconRegistrationOptions();
            clone.Small.CopyFrom(Small);
            clone.Medium.CopyFrom(Medium);
            clone.Large.CopyFrom(Large);
            clone.Huge.CopyFrom(Huge);
            return clone;
        }
    }

    /// <summary>
    /// One size slot. Path, sprite size and frame are public; the scaling settings can only be set
    /// through the Set methods.
    /// </summary>
    public sealed class IconVariantRegistration
    {
        internal IconVariantRegistration(int spriteWidth, int spriteHeight)
        {
            SpriteWidth = spriteWidth;
            SpriteHeight = spriteHeight;
        }

        public string? Path { get; set; }
        public int SpriteWidth { get; set; }
        public int SpriteHeight { get; set; }
        public int Frame { get; set; }
        internal int TargetWidth { get; private set; }
        internal int TargetHeight { get; private set; }
        internal bool ScaleToTarget { get; private set; }
        internal bool UseFullSource { get; private set; }

        /// <summary>
        /// No scaling: the target size equals the sprite size.
        /// </summary>
        internal void Set(string path, int spriteWidth, int spriteHeight, int frame)
        {
            SetCore(path, spriteWidth, spriteHeight, spriteWidth, spriteHeight, frame, false, false);
        }

        internal void SetScaled(string path, int spriteWidth, int spriteHeight, int targetWidth, int targetHeight, int frame)
        {
            SetCore(path, spriteWidth, spriteHeight, targetWidth, targetHeight, frame, true, false);
        }

        /// <summary>
        /// The sprite size equals the target size here. ScaleIconTexture ignores it, because
        /// UseFullSource makes the whole texture the source.
        /// </summary>
        internal void SetScaledFull(string path, int targetWidth, int targetHeight)
        {
            SetCore(path, targetWidth, targetHeight, targetWidth, targetHeight, 0, true, true);
        }

        /// <summary>
        /// Every value is validated before any is assigned, so a throw leaves the slot unchanged.
        /// </summary>
        private void SetCore(string path, int spriteWidth, int spriteHeight, int targetWidth, int targetHeight, int frame, bool scaleToTarget, bool useFullSource)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Icon path cannot be empty.", nameof(path));
            if (spriteWidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(spriteWidth), "Icon sprite width must be greater than zero.");
            if (spriteHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(spriteHeight), "Icon sprite height must be greater than zero.");
            if (targetWidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(targetWidth), "Icon target width must be greater than zero.");
            if (targetHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(targetHeight), "Icon target height must be greater than zero.");
            if (frame < 0)
                throw new ArgumentOutOfRangeException(nameof(frame), "Icon frame cannot be negative.");

            Path = path;
            SpriteWidth = spriteWidth;
            SpriteHeight = spriteHeight;
            Frame = frame;
            TargetWidth = targetWidth;
            TargetHeight = targetHeight;
            ScaleToTarget = scaleToTarget;
            UseFullSource = useFullSource;
        }

        internal void CopyFrom(IconVariantRegistration other)
        {
            Path = other.Path;
            SpriteWidth = other.SpriteWidth;
            SpriteHeight = other.SpriteHeight;
            Frame = other.Frame;
            TargetWidth = other.TargetWidth;
            TargetHeight = other.TargetHeight;
            ScaleToTarget = other.ScaleToTarget;
            UseFullSource = other.UseFullSource;
        }
    }

    private sealed class IconRegistration
    {
        public IconRegistration(string id, IconRegistrationOptions options)
        {
            Id = id;
            Options = options;
        }

        public string Id { get; }
        public IconRegistrationOptions Options { get; }
    }

    /// <summary>
    /// Items are stored with the calling mod as their source and applied at once when shared
    /// content is ready. The name is stored under the item name key.
    /// </summary>
    public sealed class ItemContentRegistry
    {
        /// <summary>
        /// Overload without a description, so the item gets no description key.
        /// </summary>
        public void Register(string id, string name, Action<Shared.Models.Items.ItemData> configure)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Item id cannot be empty.", nameof(id));
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            var source = RomesteadContent.GetRegistrationSource();
            lock (RomesteadContent.Sync)
            {
                RomesteadContent.ItemRegistrations[id] = new RomesteadContent.ItemRegistration(id, name, null, configure, source);
                if (!string.IsNullOrEmpty(name))
                    RomesteadContent.Strings[RomesteadContent.ItemNameKey(id)] = name;
            }

            RomesteadContent.LogItemRegistration(source, id);
            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyItems();
        }

        public void Register(string id, string name, string? description, Action<Shared.Models.Items.ItemData> configure)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Item id cannot be empty.", nameof(id));
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            var source = RomesteadContent.GetRegistrationSource();
            lock (RomesteadContent.Sync)
            {
                RomesteadContent.ItemRegistrations[id] = new RomesteadContent.ItemRegistration(id, name, description, configure, source);
                if (!string.IsNullOrEmpty(name))
                    RomesteadContent.Strings[RomesteadContent.ItemNameKey(id)] = name;
                if (!string.IsNullOrEmpty(description))
                    RomesteadContent.Strings[RomesteadContent.ItemDescriptionKey(id)] = description;
            }

            RomesteadContent.LogItemRegistration(source, id);
            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyItems();
        }

        /// <summary>
        /// Registers a placeholder item with a stock description, a default icon of "sam" and a
        /// stack size of at least 1.
        /// </summary>
        public void RegisterTombstone(string id, string name, string? description = null, string icon = "sam", int maxStackSize = 99)
        {
            Register(id, name, description ?? "This item belongs to missing or removed mod content.", item =>
            {
                item.Icon = string.IsNullOrWhiteSpace(icon) ? "sam" : icon;
                item.MaxStackSize = Math.Max(1, maxStackSize);
            });
        }
    }

    /// <summary>
    /// Configure is kept and run again on every ApplyItems pass.
    /// </summary>
    private sealed class ItemRegistration
    {
        public ItemRegistration(string id, string name, string? description, Action<ItemData> configure)
            : this(id, name, description, configure, new RegistrationSource("Unknown mod", "unknown", "unknown"))
        {
        }

        public ItemRegistration(string id, string name, string? description, Action<ItemData> configure, RegistrationSource source)
        {
            Id = id;
            Name = name;
            Description = description;
            Configure = configure;
            Source = source;
        }

        public string Id { get; }
        public string Name { get; }
        public string? Description { get; }
        public Action<ItemData> Configure { get; }
        public RegistrationSource Source { get; }
    }

    /// <summary>
    /// A job must have at least one level upgrade step.
    /// </summary>
    public sealed class JobContentRegistry
    {
        public void Register(JobData job, string name, string? feminineName = null)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));
            if (string.IsNullOrWhiteSpace(job.Id))
                throw new ArgumentException("Job id cannot be empty.", nameof(job));
            if (job.MaxLevelUpgradeSteps == null || job.MaxLevelUpgradeSteps.Length == 0)
                throw new ArgumentException("Job must define at least one level upgrade step.", nameof(job));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.JobRegistrations[job.Id] = new RomesteadContent.JobRegistration(job, name, feminineName ?? name);
                if (!string.IsNullOrEmpty(name))
                    RomesteadContent.Strings[RomesteadContent.JobNameKey(job.Id)] = name;
                // feminineName ?? name is used for both the registration and the string, so a null
                // feminine name shows the masculine text.
                if (!string.IsNullOrEmpty(feminineName ?? name))
                    RomesteadContent.Strings[RomesteadContent.JobFeminineNameKey(job.Id)] = feminineName ?? name;
            }

            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyJobs();
        }
    }

    private sealed class JobRegistration
    {
        public JobRegistration(JobData job, string name, string feminineName)
        {
            Job = job;
            Name = name;
            FeminineName = feminineName;
        }

        public JobData Job { get; }
        public string Name { get; }
        public string FeminineName { get; }
    }

    /// <summary>
    /// Stores text under any key and pushes all strings at once. Registering a key the game already
    /// uses replaces its text.
    /// </summary>
    public sealed class LocalizationContentRegistry
    {
        public void Register(string key, string text)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("Localization key cannot be empty.", nameof(key));
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.Strings[key] = text;
            }

            RomesteadContent.ApplyLocalization();
        }
    }

    /// <summary>
    /// Identifies the registering mod. A blank name or GUID falls back to the assembly name.
    /// </summary>
    private readonly struct RegistrationSource
    {
        public RegistrationSource(string name, string guid, string assemblyName)
        {
            Name = string.IsNullOrWhiteSpace(name) ? assemblyName : name;
            Guid = string.IsNullOrWhiteSpace(guid) ? assemblyName : guid;
            AssemblyName = assemblyName;
        }

        public string Name { get; }
        public string Guid { get; }
        public string AssemblyName { get; }
        public string DisplayName => Name;
    }

    /// <summary>
    /// The paths and the id are normalized before validation. Registering clears the client's
    /// cached exterior world for the id, and loads server maps at once if they are ready.
    /// </summary>
    public sealed class MapContentRegistry
    {
        public void Register(string id, string cmxPath, string tmxPath)
        {
            Register(id, options =>
            {
                options.CmxPath = cmxPath;
                options.TmxPath = tmxPath;
            });
        }

        public void Register(string id, Action<MapRegistrationOptions> configure)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Map id cannot be empty.", nameof(id));
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            var options = new MapRegistrationOptions();
            configure(options);
            options.Normalize();

            var normalizedId = RomesteadContent.NormalizeMapId(id);
            RomesteadContent.ValidateMapRegistration(normalizedId, options);
            lock (RomesteadContent.Sync)
            {
                RomesteadContent.MapRegistrations[normalizedId] = new RomesteadContent.MapRegistration(normalizedId, options.Clone());
            }

            RomesteadContent.ClearClientExteriorWorldCache(normalizedId);
            if (RomesteadContent.AreServerMapsReady())
                RomesteadContent.ApplyMaps();
        }
    }

    /// <summary>
    /// Paths may be relative; Normalize makes them absolute against the current directory.
    /// </summary>
    public sealed class MapRegistrationOptions
    {
        public string? CmxPath { get; set; }
        public string? TmxPath { get; set; }
        public string? ContentRoot { get; set; }

        internal void Normalize()
        {
            CmxPath = RomesteadContent.NormalizePath(CmxPath);
            TmxPath = RomesteadContent.NormalizePath(TmxPath);
            ContentRoot = RomesteadContent.NormalizePath(ContentRoot);
        }

        internal MapRegistrationOptions Clone() => new()
        {
            CmxPath = CmxPath,
            TmxPath = TmxPath,
            ContentRoot = ContentRoot
        };
    }

    /// <summary>
    /// CmxPath and TmxPath are non-null here, because validation rejected blank values.
    /// </summary>
    private sealed class MapRegistration
    {
        public MapRegistration(string id, MapRegistrationOptions options)
        {
            Id = id;
            CmxPath = options.CmxPath!;
            TmxPath = options.TmxPath!;
            ContentRoot = options.ContentRoot;
        }

        public string Id { get; }
        public string CmxPath { get; }
        public string TmxPath { get; }
        public string? ContentRoot { get; }
    }

    /// <summary>
    /// Item recipes with unlock state. Unlock and Lock set an override that beats the defaults and
    /// conditions, and a change resyncs the player's recipe list at once.
    /// </summary>
    public sealed class ItemRecipeContentRegistry
    {
        public void Register(ItemRecipe recipe, bool unlockedByDefault = true)
        {
            RegisterCore(recipe, unlockedByDefault, null);
        }

        public void Register(ItemRecipe recipe, Action<ItemRecipeRegistrationOptions> configure)
        {
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            var options = new ItemRecipeRegistrationOptions();
            configure(options);
            RegisterCore(recipe, options.UnlockedByDefault, options.UnlockConditions);
        }

        /// <summary>
        /// Returns true only when the override value changed. An unknown id logs a warning and
        /// returns false.
        /// </summary>
        public bool Unlock(string recipeId)
        {
            return SetUnlocked(recipeId, true);
        }

        /// <summary>
        /// Counts the changed recipes. Example: UnlockMany("a", "missing", "a") with "a" locked
        /// returns 1, because "a" changes once, "missing" warns and the second "a" is unchanged.
        /// </summary>
        public int UnlockMany(params string[] recipeIds)
        {
            return SetUnlockedMany(recipeIds, true);
        }

        public bool Lock(string recipeId)
        {
            return SetUnlocked(recipeId, false);
        }

        public int LockMany(params string[] recipeIds)
        {
            return SetUnlockedMany(recipeIds, false);
        }

        /// <summary>
        /// Blank or unknown ids are reported as locked.
        /// </summary>
        public bool IsUnlocked(string recipeId)
        {
            if (string.IsNullOrWhiteSpace(recipeId))
                return false;

            lock (RomesteadContent.Sync)
            {
                return RomesteadContent.ItemRecipes.TryGetValue(recipeId, out var registration)
                    && RomesteadContent.IsRecipeUnlocked(registration);
            }
        }

        /// <summary>
        /// Returns a snapshot list of the registered recipes that are currently unlocked.
        /// </summary>
        public IReadOnlyList<ItemRecipe> GetUnlocked()
        {
            lock (RomesteadContent.Sync)
            {
                var recipes = new List<ItemRecipe>();
                foreach (var registration in RomesteadContent.ItemRecipes.Values)
                {
                    if (RomesteadContent.IsRecipeUnlocked(registration))
                        recipes.Add(registration.Recipe);
                }

                return recipes;
            }
        }

        /// <summary>
        /// Evaluates the conditions again, for example after a world flag changes. Nothing in this
        /// class re-checks them on its own.
        /// </summary>
        public void RefreshUnlocks()
        {
            RomesteadContent.ApplyPlayerRecipeUnlocks();
        }

        /// <summary>
        /// Stores the recipe with its default and conditions. An earlier override for the same id
        /// is lost, because a new registration object replaces the old one.
        /// </summary>
        private static void RegisterCore(ItemRecipe recipe, bool unlockedByDefault, IReadOnlyList<Func<bool>>? unlockConditions)
        {
            if (recipe == null)
                throw new ArgumentNullException(nameof(recipe));
            if (string.IsNullOrWhiteSpace(recipe.Id))
                throw new ArgumentException("Recipe id cannot be empty.", nameof(recipe));

            var source = RomesteadContent.GetRegistrationSource();
            lock (RomesteadContent.Sync)
            {
                RomesteadContent.ItemRecipes[recipe.Id] = new RomesteadContent.ItemRecipeRegistration(recipe, unlockedByDefault, unlockConditions, source);
            }

            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyItemRecipes();
        }

        /// <summary>
        /// The override is nullable, so the first Unlock on a recipe with no override counts as a
        /// change even if it was already unlocked by default.
        /// </summary>
        private static bool SetUnlocked(string recipeId, bool unlocked)
        {
            if (string.IsNullOrWhiteSpace(recipeId))
                throw new ArgumentException("Recipe id cannot be empty.", nameof(recipeId));

            bool changed;
            lock (RomesteadContent.Sync)
            {
                if (!RomesteadContent.ItemRecipes.TryGetValue(recipeId, out var registration))
                {
                    RomesteadContent.LogWarning($"Cannot {(unlocked ? "unlock" : "lock")} missing recipe '{recipeId}'.");
                    return false;
                }

                changed = registration.UnlockOverride != unlocked;
                registration.UnlockOverride = unlocked;
            }

            if (changed)
                RomesteadContent.ApplyPlayerRecipeUnlocks();
            return changed;
        }

        private static int SetUnlockedMany(string[] recipeIds, bool unlocked)
        {
            if (recipeIds == null)
                throw new ArgumentNullException(nameof(recipeIds));

            var changed = 0;
            for (var i = 0; i < recipeIds.Length; i++)
            {
                if (SetUnlocked(recipeIds[i], unlocked))
                    changed++;
            }

            return changed;
        }
    }

    /// <summary>
    /// Builder for recipe unlock rules; conditions are checked in the order they were added.
    /// </summary>
    public sealed class ItemRecipeRegistrationOptions
    {
        private readonly List<Func<bool>> unlockConditions = new();

        internal IReadOnlyList<Func<bool>> UnlockConditions => unlockConditions;

        public bool UnlockedByDefault { get; set; } = true;

        public void UnlockWhen(Func<bool> condition)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            unlockConditions.Add(condition);
        }

        /// <summary>
        /// Each world-flag helper captures the flag name and value. A null world flag set counts as
        /// false.
        /// </summary>
        public void UnlockWhenWorldFlag(string flagName)
        {
            if (string.IsNullOrWhiteSpace(flagName))
                throw new ArgumentException("World flag cannot be empty.", nameof(flagName));

            // Evaluated on every unlock check, reading the world flags current at that moment.
            UnlockWhen(() => Candide.GameModels.GameState.WorldFlags != null && WorldFlagsHelper.HasFlag(Candide.GameModels.GameState.WorldFlags, flagName));
        }

        public void UnlockWhenWorldFlagIntAtLeast(string flagName, int value)
        {
            if (string.IsNullOrWhiteSpace(flagName))
                throw new ArgumentException("World flag cannot be empty.", nameof(flagName));

            UnlockWhen(() => Candide.GameModels.GameState.WorldFlags != null
                && WorldFlagsHelper.GetIntValue(Candide.GameModels.GameState.WorldFlags, flagName) >= value);
        }

        public void UnlockWhenWorldFlagIntEquals(string flagName, int value)
        {
            if (string.IsNullOrWhiteSpace(flagName))
                throw new ArgumentException("World flag cannot be empty.", nameof(flagName));

            UnlockWhen(() => Candide.GameModels.GameState.WorldFlags != null
                && WorldFlagsHelper.GetIntValue(Candide.GameModels.GameState.WorldFlags, flagName) == value);
        }

        public void UnlockWhenWorldFlagFloatAtLeast(string flagName, float value)
        {
            if (string.IsNullOrWhiteSpace(flagName))
                throw new ArgumentException("World flag cannot be empty.", nameof(flagName));

            UnlockWhen(() => Candide.GameModels.GameState.WorldFlags != null
                && WorldFlagsHelper.GetFloatValue(Candide.GameModels.GameState.WorldFlags, flagName) >= value);
        }
    }

    /// <summary>
    /// The conditions are copied into a new list, so later changes to the options have no effect.
    /// </summary>
    private sealed class ItemRecipeRegistration
    {
        public ItemRecipeRegistration(ItemRecipe recipe, bool unlocked, IReadOnlyList<Func<bool>>? unlockConditions)
            : this(recipe, unlocked, unlockConditions, new RegistrationSource("Unknown mod", "unknown", "unknown"))
        {
        }

        public ItemRecipeRegistration(ItemRecipe recipe, bool unlocked, IReadOnlyList<Func<bool>>? unlockConditions, RegistrationSource source)
        {
            Recipe = recipe;
            UnlockedByDefault = unlocked;
            UnlockConditions = unlockConditions != null
                ? new List<Func<bool>>(unlockConditions)
                : Array.Empty<Func<bool>>();
            Source = source;
        }

        public ItemRecipe Recipe { get; }
        public bool UnlockedByDefault { get; }
        public bool? UnlockOverride { get; set; }
        public IReadOnlyList<Func<bool>> UnlockConditions { get; }
        public RegistrationSource Source { get; }
    }

    /// <summary>
    /// Shops are replaced on reapply, and item additions may target any shop id.
    /// </summary>
    public sealed class ShopContentRegistry
    {
        public void Register(Shop shop)
        {
            if (shop == null)
                throw new ArgumentNullException(nameof(shop));
            if (string.IsNullOrWhiteSpace(shop.Id))
                throw new ArgumentException("Shop id cannot be empty.", nameof(shop));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.ShopRegistrations[shop.Id] = new RomesteadContent.ShopRegistration(shop);
            }

            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyShops();
        }

        public void AddItem(string shopId, string itemId)
        {
            if (string.IsNullOrWhiteSpace(shopId))
                throw new ArgumentException("Shop id cannot be empty.", nameof(shopId));
            if (string.IsNullOrWhiteSpace(itemId))
                throw new ArgumentException("Item id cannot be empty.", nameof(itemId));

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.ShopItems.Add(new RomesteadContent.ShopItemRegistration(shopId, itemId));
            }

            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyShops();
        }
    }

    private sealed class ShopRegistration
    {
        public ShopRegistration(Shop shop)
        {
            Shop = shop;
        }

        public Shop Shop { get; }
    }

    private sealed class ShopItemRegistration
    {
        public ShopItemRegistration(string shopId, string itemId)
        {
            ShopId = shopId;
            ItemId = itemId;
        }

        public string ShopId { get; }
        public string ItemId { get; }
    }

    /// <summary>
    /// Effects become spells backed by the shared custom spell type. Shared data, the client type
    /// and the server type are each applied if their phase is ready.
    /// </summary>
    public sealed class SpellContentRegistry
    {
        public void RegisterEffect(
            string id,
            string displayName,
            Action<CustomEffectRegistrationOptions> configure)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Spell id cannot be empty.", nameof(id));
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            var options = new CustomEffectRegistrationOptions();
            configure(options);

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.SpellRegistrations[id] = new RomesteadContent.SpellRegistration(id, displayName, options.Clone());
                if (!string.IsNullOrEmpty(displayName))
                    RomesteadContent.Strings[RomesteadContent.SpellNameKey(id)] = displayName;
            }

            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplySpells();
            if (RomesteadContent.IsClientContentReady())
                RomesteadContent.ApplyClientSpells();
            if (RomesteadContent.IsServerContentReady())
                RomesteadContent.ApplyServerSpells();
        }
    }

    /// <summary>
    /// Callbacks run inside the custom spell types, and any of them may be null.
    /// </summary>
    public sealed class CustomEffectRegistrationOptions
    {
        public Func<CustomClientEffectContext, Shared.Combat.Spells.CanCastSpellResult>? CanCastClient { get; set; }
        public Action<CustomClientEffectContext>? OnClientCast { get; set; }
        public Func<CustomServerEffectContext, Shared.Combat.Spells.CanCastSpellResult>? CanCastServer { get; set; }
        public Action<CustomServerEffectContext>? OnServerCast { get; set; }
        public string? CastSoundEffect { get; set; }
        public float SpellDuration { get; set; }

        internal CustomEffectRegistrationOptions Clone()
        {
            return new CustomEffectRegistrationOptions
            {
                CanCastClient = CanCastClient,
                OnClientCast = OnClientCast,
                CanCastServer = CanCastServer,
                OnServerCast = OnServerCast,
                CastSoundEffect = CastSoundEffect,
                SpellDuration = SpellDuration
            };
        }
    }

    /// <summary>
    /// During CanCast, CastSpellArgs is null; only the cast callbacks receive real args.
    /// </summary>
    public readonly struct CustomClientEffectContext
    {
        internal CustomClientEffectContext(Shared.Combat.Spells.Casting.SpellCastingContext context, Shared.Helpers.CastSpellArgs castSpellArgs)
        {
            Context = context;
            CastSpellArgs = castSpellArgs;
        }

        public Shared.Combat.Spells.Casting.SpellCastingContext Context { get; }
        public Shared.Helpers.CastSpellArgs CastSpellArgs { get; }
    }

    public readonly struct CustomServerEffectContext
    {
        internal CustomServerEffectContext(CandideServer.Models.Spells.ServerSpellCastingContext context, Shared.Helpers.CastSpellArgs castSpellArgs)
        {
            Context = context;
            CastSpellArgs = castSpellArgs;
        }

        public CandideServer.Models.Spells.ServerSpellCastingContext Context { get; }
        public Shared.Helpers.CastSpellArgs CastSpellArgs { get; }
    }

    /// <summary>
    /// Client spell type shared by all custom effects. With no registration, CanCast returns result
    /// 1. With no CanCastClient it returns the default result, and a throwing CanCastClient gives
    /// result 2.
    /// </summary>
    private sealed class CustomClientEffectSpell : Candide.GameModels.Models.Spells.AbstractSpell
    {
        public override CanCastSpellResult CanCast(SpellCastingContext context)
        {
            var registration = RomesteadContent.GetSpellRegistration(context.SpellTypeArgs);
            if (registration == null)
            {
                RomesteadContent.LogWarning("Cannot cast missing custom client effect.");
                return (CanCastSpellResult)1;
            }

            var canCast = registration.Options.CanCastClient;
            if (canCast == null)
                return default;

            try
            {
                return canCast(new CustomClientEffectContext(context, null!));
            }
            catch (Exception ex)
            {
                RomesteadContent.LogWarning($"Custom client effect '{registration.Id}' CanCast failed: {ex.Message}");
                return (CanCastSpellResult)2;
            }
        }

        /// <summary>
        /// An exception from the mod's cast callback is logged and not rethrown.
        /// </summary>
        protected override void Cast(ClientProjectileSystem projectileSystem, SpellCastingContext context, CastSpellArgs castSpellArgs)
        {
            var registration = RomesteadContent.GetSpellRegistration(context.SpellTypeArgs);
            if (registration == null)
                return;

            var onCast = registration.Options.OnClientCast;
            if (onCast == null)
                return;

            try
            {
                onCast(new CustomClientEffectContext(context, castSpellArgs));
            }
            catch (Exception ex)
            {
                RomesteadContent.LogWarning($"Custom client effect '{registration.Id}' failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Server counterpart; the registration is found through the inner context's spell args.
    /// </summary>
    private sealed class CustomServerEffectSpell : AbstractServerSpell
    {
        public override CanCastSpellResult CanCast(ServerSpellCastingContext context)
        {
            var registration = RomesteadContent.GetSpellRegistration(context.Context.SpellTypeArgs);
            if (registration == null)
            {
                RomesteadContent.LogWarning("Cannot cast missing custom server effect.");
                return (CanCastSpellResult)1;
            }

            var canCast = registration.Options.CanCastServer;
            if (canCast == null)
                return default;

            try
            {
                return canCast(new CustomServerEffectContext(context, null!));
            }
            catch (Exception ex)
            {
                RomesteadContent.LogWarning($"Custom server effect '{registration.Id}' CanCast failed: {ex.Message}");
                return (CanCastSpellResult)2;
            }
        }

        protected override void DoCast(ProjectileSystem projectileSystem, ServerSpellCastingContext context, CastSpellArgs castSpellArgs)
        {
            var registration = RomesteadContent.GetSpellRegistration(context.Context.SpellTypeArgs);
            if (registration == null)
                return;

            var onCast = registration.Options.OnServerCast;
            if (onCast == null)
                return;

            try
            {
                onCast(new CustomServerEffectContext(context, castSpellArgs));
            }
            catch (Exception ex)
            {
                RomesteadContent.LogWarning($"Custom server effect '{registration.Id}' failed: {ex.Message}");
            }
        }
    }

    private sealed class SpellRegistration
    {
        public SpellRegistration(string id, string? displayName, CustomEffectRegistrationOptions options)
        {
            Id = id;
            DisplayName = displayName;
            Options = options;
        }

        public string Id { get; }
        public string? DisplayName { get; }
        public CustomEffectRegistrationOptions Options { get; }
    }

    /// <summary>
    /// Registers sprite-sheet animations for the client and plays them by id.
    /// </summary>
    public sealed class VfxContentRegistry
    {
        public void RegisterSpriteSheetPng(string id, string path, int spriteSize, int frameCount, int frameDuration = 2)
        {
            RegisterSpriteSheetPng(id, path, spriteSize, spriteSize, frameCount, frameDuration);
        }

        public void RegisterSpriteSheetPng(string id, string path, int spriteWidth, int spriteHeight, int frameCount, int frameDuration = 2)
        {
            Register(id, vfx => vfx.UseSpriteSheetPng(path, spriteWidth, spriteHeight, frameCount, frameDuration));
        }

        public void Register(string id, Action<VfxRegistrationOptions> configure)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("VFX id cannot be empty.", nameof(id));
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            var options = new VfxRegistrationOptions();
            configure(options);
            lock (RomesteadContent.Sync)
            {
                RomesteadContent.VfxRegistrations[id] = new RomesteadContent.VfxRegistration(id, options.Clone());
            }

            if (RomesteadContent.IsClientContentReady())
                RomesteadContent.ApplyVfx();
        }

        /// <summary>
        /// Plays at a world position; a missing id is logged and ignored.
        /// </summary>
        public void Play(string id, Vector3 position, float angle = 0, float scale = 1, SpriteEffects spriteEffects = SpriteEffects.None)
        {
            var animation = GetAnimation(id);
            if (animation == null)
                return;

            VfxPlayer.PlayAnimation(animation, position, angle, scale, spriteEffects);
        }

        public void Play(string id, Shared.Entity.EntityWrapper target, float angle = 0, float scale = 1, SpriteEffects spriteEffects = SpriteEffects.None)
        {
            var animation = GetAnimation(id);
            if (animation == null)
                return;

            VfxPlayer.PlayAnimation(animation, target, angle, scale, spriteEffects);
        }

        /// <summary>
        /// If the id is not in the database but client content is ready, VFX are reapplied once
        /// before giving up. A blank id throws.
        /// </summary>
        private static VfxSpritesAnimationModel? GetAnimation(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("VFX id cannot be empty.", nameof(id));

            var animation = VfxSpritesAnimationDataBase.GetVfxSpritesAnimationOrNull(id);
            if (animation == null && RomesteadContent.IsClientContentReady())
            {
                RomesteadContent.ApplyVfx();
                animation = VfxSpritesAnimationDataBase.GetVfxSpritesAnimationOrNull(id);
            }

            if (animation == null)
                RomesteadContent.LogWarning($"Cannot play missing VFX animation '{id}'.");
            return animation;
        }
    }

    /// <summary>
    /// The defaults describe one 32x32 frame with a duration of 2, at full scale and opacity.
    /// </summary>
    public sealed class VfxRegistrationOptions
    {
        public string? Path { get; set; }
        public int SpriteWidth { get; set; } = 32;
        public int SpriteHeight { get; set; } = 32;
        public int FirstFrame { get; set; }
        public int FrameCount { get; set; } = 1;
        public int FrameDuration { get; set; } = 2;
        public float Scale { get; set; } = 1;
        public float Opacity { get; set; } = 1;
        public Vector3 Offset { get; set; } = Vector3.Zero;
        public bool Is3D { get; set; }
        public bool IsHorizontalPlane { get; set; }

        /// <summary>
        /// UseSpriteSheetPng leaves FirstFrame, scale, opacity, offset and the plane settings as
        /// they are.
        /// </summary>
        public void UseSpriteSheetPng(string path, int spriteSize, int frameCount, int frameDuration = 2)
        {
            UseSpriteSheetPng(path, spriteSize, spriteSize, frameCount, frameDuration);
        }

        public void UseSpriteSheetPng(string path, int spriteWidth, int spriteHeight, int frameCount, int frameDuration = 2)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("VFX path cannot be empty.", nameof(path));
            if (spriteWidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(spriteWidth), "VFX sprite width must be greater than zero.");
            if (spriteHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(spriteHeight), "VFX sprite height must be greater than zero.");
            if (frameCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(frameCount), "VFX frame count must be greater than zero.");
            if (frameDuration <= 0)
                throw new ArgumentOutOfRangeException(nameof(frameDuration), "VFX frame duration must be greater than zero.");

            Path = path;
            SpriteWidth = spriteWidth;
            SpriteHeight = spriteHeight;
            FrameCount = frameCount;
            FrameDuration = frameDuration;
        }

        internal RomesteadContent.VfxRegistrationOptions Clone()
        {
            return new RomesteadContent.VfxRegistrationOptions
            {
                Path = Path,
                SpriteWidth = SpriteWidth,
                SpriteHeight = SpriteHeight,
                FirstFrame = FirstFrame,
                FrameCount = FrameCount,
                FrameDuration = FrameDuration,
                Scale = Scale,
                Opacity = Opacity,
                Offset = Offset,
                Is3D = Is3D,
                IsHorizontalPlane = IsHorizontalPlane
            };
        }
    }

    private sealed class VfxRegistration
    {
        public VfxRegistration(string id, VfxRegistrationOptions options)
        {
            Id = id;
            Options = options;
        }

        public string Id { get; }
        public VfxRegistrationOptions Options { get; }
    }

    /// <summary>
    /// Work recipes with an optional name, description, level requirement, job group placements and
    /// job unlocks.
    /// </summary>
    public sealed class WorkRecipeContentRegistry
    {
        public void Register(WorkRecipeModel recipe, string? name = null, string? description = null)
        {
            var options = new WorkRecipeRegistrationOptions
            {
                Name = name,
                Description = description
            };
            RegisterCore(recipe, options);
        }

        public void Register(WorkRecipeModel recipe, Action<WorkRecipeRegistrationOptions> configure)
        {
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));

            var options = new WorkRecipeRegistrationOptions();
            configure(options);
            RegisterCore(recipe, options);
        }

        /// <summary>
        /// LevelRequirement is written onto the recipe before storing. Shared data, groups and
        /// unlocks are then each applied if their phase is ready.
        /// </summary>
        private static void RegisterCore(WorkRecipeModel recipe, WorkRecipeRegistrationOptions options)
        {
            if (recipe == null)
                throw new ArgumentNullException(nameof(recipe));
            if (string.IsNullOrWhiteSpace(recipe.Id))
                throw new ArgumentException("Work recipe id cannot be empty.", nameof(recipe));
            if (options.LevelRequirement != null)
            {
                if (options.LevelRequirement.Value < 0)
                    throw new ArgumentOutOfRangeException(nameof(options), "Work recipe level requirement cannot be negative.");

                recipe.LevelRequirement = options.LevelRequirement.Value;
            }

            lock (RomesteadContent.Sync)
            {
                RomesteadContent.WorkRecipeRegistrations[recipe.Id] =
                    new RomesteadContent.WorkRecipeRegistration(recipe, options);
                if (!string.IsNullOrEmpty(options.Name))
                {
                    recipe.Name = $"{recipe.Id}*work_recipe:name";
                    RomesteadContent.Strings[$"{recipe.Id}*work_recipe:name"] = options.Name;
                }
                if (!string.IsNullOrEmpty(options.Description))
                {
                    recipe.Description = $"{recipe.Id}*work_recipe:description";
                    RomesteadContent.Strings[$"{recipe.Id}*work_recipe:description"] = options.Description;
                }
            }

            RomesteadContent.ApplyLocalization();
            if (RomesteadContent.IsSharedContentReady())
                RomesteadContent.ApplyWorkRecipes();
            if (RomesteadContent.AreWorkRecipeGroupsReady())
                RomesteadContent.ApplyWorkRecipeGroups();
            if (RomesteadContent.IsServerContentReady())
                RomesteadContent.ApplyWorkRecipeUnlocks();
        }
    }

    /// <summary>
    /// Builder for work recipe group placement and job unlocks.
    /// </summary>
    public sealed class WorkRecipeRegistrationOptions
    {
        private readonly List<string> unlockJobIds = new();
        private readonly List<RomesteadContent.WorkRecipeJobLevelGroup> jobLevelGroups = new();

        internal IReadOnlyList<string> UnlockJobIds => unlockJobIds;
        internal IReadOnlyList<RomesteadContent.WorkRecipeJobLevelGroup> JobLevelGroups => jobLevelGroups;

        public string? Name { get; set; }
        public string? Description { get; set; }
        public int? LevelRequirement { get; set; }

        /// <summary>
        /// Duplicates are checked on job, level and placement together, so the same job and level
        /// with two placements gives two entries.
        /// </summary>
        public void AddToJobGroup(string jobId, int groupLevel, RomesteadContent.WorkRecipePlacement? placement = null)
        {
            if (string.IsNullOrWhiteSpace(jobId))
                throw new ArgumentException("Job id cannot be empty.", nameof(jobId));
            if (groupLevel <= 0)
                throw new ArgumentOutOfRangeException(nameof(groupLevel), "Work recipe group level must be greater than zero.");

            var group = new RomesteadContent.WorkRecipeJobLevelGroup(
                jobId, groupLevel, placement ?? RomesteadContent.WorkRecipePlacement.End);
            if (!jobLevelGroups.Contains(group))
                jobLevelGroups.Add(group);
        }

        /// <summary>
        /// Job ids are kept unique, in the order added.
        /// </summary>
        public void UnlockForJob(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId))
                throw new ArgumentException("Job id cannot be empty.", nameof(jobId));

            if (!unlockJobIds.Contains(jobId))
                unlockJobIds.Add(jobId);
        }
    }

    /// <summary>
    /// Placement value whose equality compares kind and anchor id; End and Start are shared
    /// instances.
    /// </summary>
    public sealed class WorkRecipePlacement
    {
        public static WorkRecipePlacement End { get; } = new(RomesteadContent.WorkRecipePlacementKind.End, null);
        public static WorkRecipePlacement Start { get; } = new(RomesteadContent.WorkRecipePlacementKind.Start, null);

        internal RomesteadContent.WorkRecipePlacementKind Kind { get; }
        internal string? AnchorRecipeId { get; }

        private WorkRecipePlacement(RomesteadContent.WorkRecipePlacementKind kind, string? anchorRecipeId)
        {
            Kind = kind;
            AnchorRecipeId = anchorRecipeId;
        }

        public static WorkRecipePlacement Before(string recipeId)
        {
            if (string.IsNullOrWhiteSpace(recipeId))
                throw new ArgumentException("Anchor recipe id cannot be empty.", nameof(recipeId));

            return new WorkRecipePlacement(RomesteadContent.WorkRecipePlacementKind.Before, recipeId);
        }

        public static WorkRecipePlacement After(string recipeId)
        {
            if (string.IsNullOrWhiteSpace(recipeId))
                throw new ArgumentException("Anchor recipe id cannot be empty.", nameof(recipeId));

            return new WorkRecipePlacement(RomesteadContent.WorkRecipePlacementKind.After, recipeId);
        }

        public override bool Equals(object? obj)
        {
            return obj is WorkRecipePlacement placement
                && Kind == placement.Kind
                && string.Equals(AnchorRecipeId, placement.AnchorRecipeId, StringComparison.Ordinal);
        }

        /// <summary>
        /// The hash matches Equals: the kind times 397, XOR the ordinal hash of the anchor.
        /// </summary>
        public override int GetHashCode()
        {
            return ((int)Kind * 397) ^ (AnchorRecipeId != null ? StringComparer.Ordinal.GetHashCode(AnchorRecipeId) : 0);
        }
    }

    /// <summary>
    /// One target group. GetGroupId joins job and level, so job "smith" at level 2 gives "smith:2".
    /// </summary>
    internal readonly struct WorkRecipeJobLevelGroup : IEquatable<WorkRecipeJobLevelGroup>
    {
        public WorkRecipeJobLevelGroup(string jobId, int level, WorkRecipePlacement placement)
        {
            JobId = jobId;
            Level = level;
            Placement = placement;
        }

        public string JobId { get; }
        public int Level { get; }
        public WorkRecipePlacement Placement { get; }

        public string GetGroupId() => $"{JobId}:{Level}";

        public bool Equals(WorkRecipeJobLevelGroup other)
        {
            return string.Equals(JobId, other.JobId, StringComparison.Ordinal)
                && Level == other.Level
                && Placement.Equals(other.Placement);
        }

        public override bool Equals(object? obj)
        {
            return obj is WorkRecipeJobLevelGroup other && Equals(other);
        }

        /// <summary>
        /// unchecked lets the multiplications wrap on overflow, even under checked compilation.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = JobId != null ? StringComparer.Ordinal.GetHashCode(JobId) : 0;
                hash = (hash * 397) ^ Level;
                hash = (hash * 397) ^ Placement.GetHashCode();
                return hash;
            }
        }
    }

    private readonly struct WorkRecipeJobUnlock
    {
        public WorkRecipeJobUnlock(string recipeId, string jobId)
        {
            RecipeId = recipeId;
            JobId = jobId;
        }

        public string RecipeId { get; }
        public string JobId { get; }
    }

    /// <summary>
    /// Snapshot of the options at registration; later calls on the options object do not change it.
    /// </summary>
    private sealed class WorkRecipeRegistration
    {
        public WorkRecipeRegistration(WorkRecipeModel recipe, WorkRecipeRegistrationOptions options)
        {
            Recipe = recipe;
            Name = options.Name;
            Description = options.Description;
            UnlockJobIds = new List<string>(options.UnlockJobIds);
            JobGroups = new List<RomesteadContent.WorkRecipeJobLevelGroup>(options.JobLevelGroups);
        }

        public WorkRecipeModel Recipe { get; }
        public string? Name { get; }
        public string? Description { get; }
        public IReadOnlyList<string> UnlockJobIds { get; }
        public IReadOnlyList<RomesteadContent.WorkRecipeJobLevelGroup> JobGroups { get; }
    }
}
