// Stand-in for the game, not its code: a worker's progress and quality per job tick.
using CandideServer.Data.DataObjects.Buildings;
using CandideServer.Data.DataObjects.Jobs;

namespace CandideServer.Helpers;

/// <summary>
/// The stand-in's citizens have no skills, so the building's base values apply unchanged.
/// </summary>
public static class JobHelper
{
    public static float GetJobTickForCurrentJob(CitizenModel citizen, float jobTickRate) => jobTickRate;

    public static float GetJobQualityValueTick(CitizenModel citizen, JobModel job, float qualityModifier) => qualityModifier;
}
