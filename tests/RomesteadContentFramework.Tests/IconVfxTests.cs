/*
 * Checks icon and VFX registration, which becomes textures and animation tables when
 * ClientDataSetup.SetupClientData runs on the graphics thread. SaveArt writes the PNG files each
 * test reads, and the sheet's pixels are coloured by position so that resampling can be checked
 * exactly. Icon tests expect one variation per size, alias flags that share the hotbar variation,
 * and a faulty size left out with a warning. VFX tests expect frame lists built from sheet
 * indices, and playback records appended to VfxPlayer.Playing.
 */
using Candide.Data;
using Candide.Database;
using Candide.Graphics.VFX;
using CandideCreator.Shared.Graphics;
using Microsoft.Xna.Framework;
using RomesteadContentFramework.Api;
using Shared.Entity;
using Xunit;

namespace RomesteadContentFramework.Tests;

public sealed class IconVfxTests : GameTests
{
    /// <summary>
    /// 64×32 pixels, two 32-pixel frames; each pixel's colour says where it is.
    /// </summary>
    private static readonly string Sheet = TestGame.FilePath("art/sheet.png");
    /// <summary>
    /// A 64×64 white sheet, which holds frames 0 to 3 at a sprite size of 32.
    /// </summary>
    private static readonly string Effects = TestGame.FilePath("art/effects.png");

    [Fact]
    public void IconsGetAVariationPerSizeWithAliasesAtTheClientStage()
    {
        TestGame.OnGraphicsThread(() =>
        {
            SaveArt();
            RomesteadContent.Icons.RegisterSpriteSheetPng("test:sheet_icon", Sheet, 32, 1);
            ClientDataSetup.SetupClientData();

            // EarlyMod's 16-pixel icon is expected to keep its own size for the MapIcon variation.
            Assert.Equal(16, IconDataBase.IconDataMap[EarlyMod.IconId].Variations[IconFlag.MapIcon].SpriteSheet.Texture.Width);
            var variations = IconDataBase.IconDataMap["test:sheet_icon"].Variations;
            var hotbar = variations[IconFlag.HotbarItem];
            // Each of these flag combinations is expected to resolve to the same variation object
            // as HotbarItem.
            foreach (var alias in new[] { IconFlag.UiIcon | IconFlag.HighLighted, IconFlag.UiIcon | IconFlag.Shimmered, IconFlag.UiIcon | IconFlag.Animated, IconFlag.UiIcon | IconFlag.HighLighted | IconFlag.Shimmered, IconFlag.OnBackpackSlot })
                Assert.Same(hotbar, variations[alias]);
            Assert.Equal(96, variations[IconFlag.EntityInteractionMenu].SpriteSheet.Texture.Width);

            var texture = hotbar.SpriteSheet.Texture;
            // Frame 1 of the sheet is scaled from 32 to 24 pixels into a texture of its own, so
            // the hotbar variation uses frame 0 of that texture.
            Assert.Equal((24, 24, 0), (texture.Width, texture.Height, hotbar.Frame));
            var pixels = new Color[24 * 24];
            texture.GetData(pixels);
            for (var i = 0; i < pixels.Length; i++)
                Assert.Equal(SheetPixel(32 + (i % 24) * 32 / 24, (i / 24) * 32 / 24), pixels[i]);

            // A later registration reruns the pass, which releases the textures of the icons it replaces.
            RomesteadContent.Icons.RegisterPng("test:later_icon", Sheet);
            // The earlier hotbar texture is expected to be disposed, while the replacement
            // variation's texture stays usable.
            Assert.True(texture.IsDisposed);
            Assert.False(IconDataBase.IconDataMap["test:sheet_icon"].Variations[IconFlag.HotbarItem].SpriteSheet.Texture.IsDisposed);
        });
    }

    [Fact]
    public void ABadFrameSpriteSizeOrFileLeavesThatSizeOutWhileTheOthersLoad()
    {
        var log = "";
        TestGame.OnGraphicsThread(() =>
        {
            SaveArt();
            ClientDataSetup.SetupClientData();
            log = TestGame.Logged(() => RomesteadContent.Icons.Register("test:patchy_icon", icon =>
            {
                // Frame 5 lies outside the sheet's two frames, so the HotbarItem variation is left
                // out. Small, with frame 1, loads as MapIcon.
                icon.UseSpriteSheetPng(Sheet, 32, 5);
                icon.SetSmall(Sheet, 32, 32, 1);
                icon.SetLarge(Sheet);
                // A sprite width of 0 leaves out SkillsMenuAndNpcRoutines, and a missing file for
                // Huge leaves out EntityInteractionMenu.
                icon.Large.SpriteWidth = 0;
                icon.SetHuge(TestGame.FilePath("art/missing.png"));
            }));
        });

        var variations = IconDataBase.IconDataMap["test:patchy_icon"].Variations;
        Assert.Equal(1, variations[IconFlag.MapIcon].Frame);
        Assert.False(variations.ContainsKey(IconFlag.HotbarItem));
        Assert.False(variations.ContainsKey(IconFlag.SkillsMenuAndNpcRoutines));
        Assert.False(variations.ContainsKey(IconFlag.EntityInteractionMenu));
        Assert.Contains("variation 'HotbarItem' because frame 5 is outside", log);
        Assert.Contains("with invalid sprite size 0x32", log);
        Assert.Contains("missing.png' does not exist.", log);
    }

    [Fact]
    public void VfxAnimationsLoadAtTheClientStageAndPlayOnTheGamesPlayer()
    {
        var target = new EntityWrapper();
        TestGame.OnGraphicsThread(() =>
        {
            SaveArt();
            // Sprite size 32 with three frames, each of duration 4, gives frames 0 to 2.
            RomesteadContent.Vfx.RegisterSpriteSheetPng("test:puff", Effects, 32, 3, 4);
            RomesteadContent.Vfx.Register("test:glow", vfx =>
            {
                vfx.UseSpriteSheetPng(Effects, 32, 32, 2, 1);
                // Two frames that start at 2 give frames 2 and 3, which is the end of the 64×64
                // sheet.
                vfx.FirstFrame = 2;
                vfx.Offset = new Vector3(1, 2, 3);
                vfx.Opacity = 0.5f;
                vfx.Scale = 2;
                vfx.Is3D = true;
                vfx.IsHorizontalPlane = true;
            });
            ClientDataSetup.SetupClientData();
            RomesteadContent.Vfx.Play("test:puff", new Vector3(7, 8, 9));
            RomesteadContent.Vfx.Play("test:glow", target, scale: 3);
        });

        var puff = VfxSpritesAnimationDataBase.AnimationDataMap["test:puff"];
        Assert.Equal(new[] { (4, 0), (4, 1), (4, 2) }, puff.Frames.Select(frame => (frame.Duration, frame.Sprites[0].Frame)));
        var glow = VfxSpritesAnimationDataBase.AnimationDataMap["test:glow"];
        Assert.Equal(new[] { 2, 3 }, glow.Frames.Select(frame => frame.Sprites[0].Frame));
        var sprite = glow.Frames[1].Sprites[0];
        Assert.Equal((new Vector3(1, 2, 3), 0.5f, 2f, true, true), (sprite.Offset, sprite.Opacity, sprite.Scale, sprite.Is3D, sprite.IsHorizontalPlane));
        // Playing at a position records no entity and a scale of 1.
        Assert.Equal(new VfxPlayback(puff, new Vector3(7, 8, 9), null, 0, 1, default), VfxPlayer.Playing[^2]);
        // Playing on an entity records a zero position, that entity and the given scale of 3.
        Assert.Equal(new VfxPlayback(glow, Vector3.Zero, target, 0, 3, default), VfxPlayer.Playing[^1]);

        var log = TestGame.Logged(() => TestGame.OnGraphicsThread(() => RomesteadContent.Vfx.Play("test:no_vfx", Vector3.Zero)));
        Assert.Contains("Cannot play missing VFX animation 'test:no_vfx'.", log);
        // The missing animation only logs a warning and adds nothing, so the last entry is still
        // the glow.
        Assert.Equal(glow, VfxPlayer.Playing[^1].Animation);
    }

    [Fact]
    public void VfxBeyondTheSheetWithBadSettingsOrWithoutItsFileWarnsAndRegistersNothing()
    {
        var log = "";
        TestGame.OnGraphicsThread(() =>
        {
            SaveArt();
            ClientDataSetup.SetupClientData();
            log = TestGame.Logged(() =>
            {
                RomesteadContent.Vfx.Register("test:too_long", vfx =>
                {
                    // Three frames from FirstFrame 2 need frames 2 to 4, but a 64×64 sheet with
                    // 32-pixel sprites has frames 0 to 3 only.
                    vfx.UseSpriteSheetPng(Effects, 32, 3);
                    vfx.FirstFrame = 2;
                });
                RomesteadContent.Vfx.Register("test:no_frames", vfx =>
                {
                    vfx.Path = Effects;
                    // A frame count of 0 is expected to be rejected as invalid frame settings.
                    vfx.FrameCount = 0;
                });
                RomesteadContent.Vfx.RegisterSpriteSheetPng("test:no_file", TestGame.FilePath("art/gone.png"), 32, 1);
            });
        });

        Assert.DoesNotContain("test:too_long", VfxSpritesAnimationDataBase.AnimationDataMap.Keys);
        Assert.DoesNotContain("test:no_frames", VfxSpritesAnimationDataBase.AnimationDataMap.Keys);
        Assert.DoesNotContain("test:no_file", VfxSpritesAnimationDataBase.AnimationDataMap.Keys);
        Assert.Contains("Cannot register VFX 'test:too_long' because frames 2-4 are outside", log);
        Assert.Contains("Cannot register VFX 'test:no_frames' with invalid frame settings.", log);
        Assert.Contains("gone.png' does not exist.", log);
    }

    /// <summary>
    /// With x below 64 and y below 32, x * 4 reaches at most 252 and y * 8 at most 248, so every
    /// pixel of the sheet gets its own colour.
    /// </summary>
    private static Color SheetPixel(int x, int y) => new(x * 4, y * 8, 100);

    private static void SaveArt()
    {
        TestGame.SavePng(TestGame.FilePath("early_icon.png"), 16, 16, (x, y) => Color.Red);
        TestGame.SavePng(Sheet, 64, 32, SheetPixel);
        TestGame.SavePng(Effects, 64, 64, (x, y) => Color.White);
    }
}
