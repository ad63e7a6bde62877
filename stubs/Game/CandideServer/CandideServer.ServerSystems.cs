// Stand-in for the game, not its code: the server's game day.
namespace CandideServer.ServerSystems;

public static class TimeServerSystem
{
    public static int Day { get; set; }
}
