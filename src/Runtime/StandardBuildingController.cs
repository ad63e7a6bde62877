/*
 * A server building controller whose worker behaviour comes from settings the framework looks up
 * for each building. Lifecycle callbacks forward to the framework. The job tick rate is read from
 * the settings on construction and again on every update. Each job tick advances the current work
 * order, and finished recipe, construction and repair orders go to the base finishing handler.
 * Without settings, the building neither updates nor progresses work.
 */
using Candide.Utility;
using CandideServer;
using CandideServer.Buildings.BuildingControllers;
using CandideServer.Data.DataObjects;
using CandideServer.Data.DataObjects.Buildings;
using CandideServer.Data.DataObjects.Crafting.Recipes;
using CandideServer.Data.DataObjects.Jobs;
using CandideServer.Helpers;
using CandideServer.Models;
using CandideServer.Models.Citizen;
using CandideServer.Models.WorkOrders;
using CandideServer.ServerManagers;
using Shared.Data.DataModels;
using Shared.Models.Buildings;
using Shared.Models.Construction;
using Shared.Models.Conversions;
using Shared.Utility;

namespace RomesteadContentFramework.Runtime;

public sealed class StandardBuildingController : AbstractBuildingController
{
    public StandardBuildingController(CandideServer.SimulationModels.BuildingSimulationModel building) : base(building, true)
    {
        // Falls back to 0.5 when no settings exist for this building. The second settings value is
        // not needed here.
        JobTickRate = Api.RomesteadContent.TryGetStandardWorkerSettings(this, out var tickRate, out _)
            ? tickRate
            : 0.5f;
    }

    public override void OnNewlyCreated()
    {
        Api.RomesteadContent.StandardBuildingCreated(this);
    }

    public override void OnLoaded()
    {
        Api.RomesteadContent.StandardBuildingLoaded(this);
    }

    public override void OnBuildingRemove()
    {
        Api.RomesteadContent.StandardBuildingRemoved(this);
        // Framework cleanup runs first, then the base removal logic.
        base.OnBuildingRemove();
    }

    public override void OnUpgraded(ConstructionModel upgradeConstructionModel, BuildingData upgradedBuildingData)
    {
        Api.RomesteadContent.StandardBuildingUpgraded(this, upgradeConstructionModel, upgradedBuildingData);
    }

    public override void Update(float dt)
    {
        // Without settings, base.Update is not called, so no job ticks happen for this building.
        // With settings, the rate is refreshed before each update.
        if (Api.RomesteadContent.TryGetStandardWorkerSettings(this, out var tickRate, out _))
        {
            JobTickRate = tickRate;
            base.Update(dt);
        }
    }

    protected override void OnTickJob(CitizenModel citizen, JobModel job)
    {
        // Ticks are ignored if the settings have disappeared since Update ran.
        if (!Api.RomesteadContent.TryGetStandardWorkerSettings(this, out var progressPerTick, out var qualityPerTick))
            return;

        // Applies one tick of progress, scaled by the citizen and JobTickRate, and one tick of
        // quality based on qualityPerTick to the job's current order, then returns that order.
        WorkOrderModel workOrder = JobServerManager.ApplyCurrentOrderProgress(
            job,
            JobHelper.GetJobTickForCurrentJob(citizen, JobTickRate),
            JobHelper.GetJobQualityValueTick(citizen, job, qualityPerTick)
        );

        // Unfinished orders stop here. For example, at 9 of 10 required progress nothing
        // completes.
        if (workOrder.CurrentProgress < workOrder.RequiredProgress)
            return;

        switch (workOrder.Output.Type)
        {
            case WorkOrderType.Recipe:
            case WorkOrderType.Construction:
            case WorkOrderType.Repair:
                DefaultFinishCurrentWorkOrderHandle(job, citizen);
                break;
            default:
                // Other order types are reported as unsupported and are not finished.
                Api.RomesteadContent.WarnUnsupportedStandardWorkOrder(this, workOrder.Output.Type.ToString());
                break;
        }
    }
}
