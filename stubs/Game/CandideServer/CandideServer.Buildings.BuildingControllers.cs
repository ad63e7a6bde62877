// Stand-in for the game, not its code: the base class of a building's controller.
using CandideServer.Data.DataObjects.Buildings;
using CandideServer.Data.DataObjects.Jobs;
using CandideServer.ServerManagers;
using CandideServer.SimulationModels;
using Shared.Data.DataModels;
using Shared.Models.Construction;
using Shared.Models.Conversions;

namespace CandideServer.Buildings.BuildingControllers;

public abstract class AbstractBuildingController
{
    private readonly bool hasJobs;

    protected AbstractBuildingController(BuildingSimulationModel building, bool hasJobs)
    {
        Building = building;
        this.hasJobs = hasJobs;
    }

    public BuildingSimulationModel Building { get; }
    public float JobTickRate { get; set; }

    public virtual void OnNewlyCreated()
    {
    }

    public virtual void OnLoaded()
    {
    }

    public virtual void OnBuildingRemove()
    {
    }

    public virtual void OnUpgraded(ConstructionModel upgradeConstructionModel, BuildingData upgradedBuildingData)
    {
    }

    /// <summary>
    /// One job tick for each job of this building that has a worker and a work order.
    /// </summary>
    public virtual void Update(float dt)
    {
        if (!hasJobs)
            return;

        foreach (var job in ServerGameState.Jobs.Values)
        {
            if (job.BuildingId == Building.InstanceModel.Id && job.Worker != null && job.CurrentWorkOrder != null)
                OnTickJob(job.Worker, job);
        }
    }

    protected abstract void OnTickJob(CitizenModel citizen, JobModel job);

    /// <summary>
    /// A finished recipe order puts its output item into the building's output inventory; every
    /// finished order then starts over.
    /// </summary>
    protected void DefaultFinishCurrentWorkOrderHandle(JobModel job, CitizenModel citizen)
    {
        var workOrder = job.CurrentWorkOrder!;
        if (workOrder.Output.Type == WorkOrderType.Recipe && workOrder.Output.ItemId != null && Building.InstanceModel.OutputInventoryId is { } outputId)
            SimpleInventoryServerManager.TryAddItemAmounts(outputId, workOrder.Output.ItemId, workOrder.Output.Amount, null, false, null, true);
        workOrder.CurrentProgress = 0;
    }
}
