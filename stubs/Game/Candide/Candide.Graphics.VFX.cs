// Stand-in for the game, not its code: the VFX player, which records what it is asked to play.
using CandideCreator.Shared.Models.VFX;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Shared.Entity;

namespace Candide.Graphics.VFX;

public readonly record struct VfxPlayback(VfxSpritesAnimationModel Animation, Vector3 Position, EntityWrapper? Target, float Angle, float Scale, SpriteEffects SpriteEffects);

public static class VfxPlayer
{
    /// <summary>
    /// The animations the game would draw each frame.
    /// </summary>
    public static List<VfxPlayback> Playing { get; } = new();

    public static void PlayAnimation(VfxSpritesAnimationModel animation, Vector3 position, float angle, float scale, SpriteEffects spriteEffects)
    {
        Playing.Add(new VfxPlayback(animation, position, null, angle, scale, spriteEffects));
    }

    public static void PlayAnimation(VfxSpritesAnimationModel animation, EntityWrapper target, float angle, float scale, SpriteEffects spriteEffects)
    {
        Playing.Add(new VfxPlayback(animation, Vector3.Zero, target, angle, scale, spriteEffects));
    }
}
