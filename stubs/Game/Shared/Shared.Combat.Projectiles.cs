// Stand-in for the game, not its code: the server's projectile system and what a projectile may hit.
namespace Shared.Combat.Projectiles;

public class ProjectileSystem
{
}

[Flags]
public enum ProjectileHitFlags
{
    Friendly = 1
}
