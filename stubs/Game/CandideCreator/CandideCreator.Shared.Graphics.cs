// Stand-in for the game, not its code: sprite sheets, icons and the icon kinds.
using Microsoft.Xna.Framework.Graphics;

namespace CandideCreator.Shared.Graphics;

public sealed class SpriteSheet
{
    public SpriteSheet(Texture2D texture, Texture2D normalMap, Texture2D metalMap, int spriteWidth, int spriteHeight)
    {
        Texture = texture;
        NormalMap = normalMap;
        MetalMap = metalMap;
        SpriteWidth = spriteWidth;
        SpriteHeight = spriteHeight;
    }

    public Texture2D Texture { get; }
    public Texture2D NormalMap { get; }
    public Texture2D MetalMap { get; }
    public int SpriteWidth { get; }
    public int SpriteHeight { get; }
}

public sealed class Icon
{
    public Icon(SpriteSheet spriteSheet, int frame)
    {
        SpriteSheet = spriteSheet;
        Frame = frame;
    }

    public SpriteSheet SpriteSheet { get; }
    public int Frame { get; }
}

/// <summary>
/// The UI, ground and world bits say where an icon is drawn; the state bits say how. The size
/// kinds are bits of their own, and only HotbarItem carries a place bit (UI).
/// </summary>
[Flags]
public enum IconFlag
{
    UiIcon = 1,
    GroundIcon = 2,
    WorldIcon = 4,
    HighLighted = 8,
    Shimmered = 16,
    Animated = 32,
    OnBackpackSlot = 64,
    MapIcon = 128,
    HotbarItem = UiIcon | 256,
    SkillsMenuAndNpcRoutines = 512,
    EntityInteractionMenu = 1024
}
