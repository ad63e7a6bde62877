// Stand-in for the game, not its code: the client load stage and client spell types.
using System.Runtime.CompilerServices;
using Candide.GameModels.Models.Spells;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Candide.Data;

public static class ClientDataSetup
{
    /// <summary>
    /// Load stage 5. Makes the default normal and metal maps (1×1) once the graphics device is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetupClientData()
    {
        if (Globals.GraphicsDevice == null || CandideCreator.Shared.Content.DefaultNormalMap != null)
            return;

        CandideCreator.Shared.Content.DefaultNormalMap = new Texture2D(Globals.GraphicsDevice, 1, 1);
        CandideCreator.Shared.Content.DefaultNormalMap.SetData(new[] { new Color(128, 128, 255) });
        CandideCreator.Shared.Content.DefaultMetalMap = new Texture2D(Globals.GraphicsDevice, 1, 1);
        CandideCreator.Shared.Content.DefaultMetalMap.SetData(new[] { Color.Black });
    }
}

public sealed class SpellTypeData
{
    public string Id { get; set; } = "";
    public AbstractSpell? Spell { get; set; }
}
