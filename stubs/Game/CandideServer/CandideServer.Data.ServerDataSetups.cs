// Stand-in for the game, not its code: the server load stage.
using System.Runtime.CompilerServices;

namespace CandideServer.Data.ServerDataSetups;

public static class ServerDataSetup
{
    /// <summary>
    /// Load stage 3. The stand-in holds no stock server content.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Setup()
    {
    }
}
