// Stand-in for the game, not its code: what a work order makes.
namespace Shared.Models.Conversions;

public enum WorkOrderType
{
    Recipe,
    Construction,
    Repair,
    Research
}
