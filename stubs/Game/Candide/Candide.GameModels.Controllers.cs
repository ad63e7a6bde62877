// Stand-in for the game, not its code: the client's world-flags controller.
using System.Runtime.CompilerServices;

namespace Candide.GameModels.Controllers;

/// <summary>
/// The server's messages reach the controller through the two public calls.
/// </summary>
public sealed class WorldFlagsController
{
    public void OnFullGameState(Dictionary<string, string> flags) => SyncFullGameState(flags);

    public void OnWorldFlagChanged(string flagName, string value) => SynchWorldFlagChanged(flagName, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SyncFullGameState(Dictionary<string, string> flags)
    {
        GameState.WorldFlags = new Dictionary<string, string>(flags);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SynchWorldFlagChanged(string flagName, string value)
    {
        GameState.WorldFlags ??= new Dictionary<string, string>();
        GameState.WorldFlags[flagName] = value;
    }
}
