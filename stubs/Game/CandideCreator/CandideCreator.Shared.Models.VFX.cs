// Stand-in for the game, not its code: a sprite animation for visual effects.
using CandideCreator.Shared.Graphics;
using Microsoft.Xna.Framework;

namespace CandideCreator.Shared.Models.VFX;

public sealed class VfxSpritesAnimationSprite
{
    public int SpriteSheetIndex { get; set; }
    public int Frame { get; set; }
    public Vector3 Offset { get; set; }
    public float Opacity { get; set; }
    public float Scale { get; set; }
    public float Angle { get; set; }
    public bool Flip { get; set; }
    public bool Is3D { get; set; }
    public bool IsHorizontalPlane { get; set; }
}

public sealed class VfxSpritesAnimationFrame
{
    public int Duration { get; set; }
    public VfxSpritesAnimationSprite[] Sprites { get; set; } = Array.Empty<VfxSpritesAnimationSprite>();
}

public sealed class VfxSpritesAnimationModel
{
    public string Id { get; set; } = "";
    public SpriteSheet[] SpriteSheets { get; set; } = Array.Empty<SpriteSheet>();
    public VfxSpritesAnimationFrame[] Frames { get; set; } = Array.Empty<VfxSpritesAnimationFrame>();
}
