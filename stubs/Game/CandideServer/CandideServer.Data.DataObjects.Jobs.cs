// Stand-in for the game, not its code: a job at a building, with its worker and work order.
using CandideServer.Data.DataObjects.Buildings;
using CandideServer.Models.WorkOrders;

namespace CandideServer.Data.DataObjects.Jobs;

public sealed class JobModel
{
    public Guid Id { get; set; }
    public string BaseId { get; set; } = "";
    public Guid BuildingId { get; set; }
    public CitizenModel? Worker { get; set; }
    public WorkOrderModel? CurrentWorkOrder { get; set; }
}
