// Stand-in for the game, not its code: the client's projectile system.
namespace Candide.Combat;

public class ClientProjectileSystem
{
}
