// Stand-in for the game, not its code: a spell's data.
using Shared.Combat.Projectiles;

namespace Shared.Models.Spells;

public sealed class SpellDataModel
{
    public string Id { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? SpellTypeId { get; set; }
    public float SpellDuration { get; set; }
    public string? CastSoundEffect { get; set; }
    public object? SpellTypeArgs { get; set; }
    public ProjectileHitFlags CanHit { get; set; }
}
