// Stand-in for the game, not its code: the server's shared load stage.
using System.Runtime.CompilerServices;

namespace CandideServer.Data.SharedDataSetups;

public static class SharedDataSetup
{
    /// <summary>
    /// Load stage 2. The stand-in holds no stock shared content.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SharedSetup()
    {
    }
}
