// Stand-in for the game, not its code: the client's content tables.
using Candide.Data;
using CandideCreator.Shared.Helpers;
using CandideCreator.Shared.Models.VFX;

namespace Candide.Database;

public static class SpellTypesDataBase
{
    public static readonly Dictionary<string, SpellTypeData> SpellTypeDataMap = new();

    public static void AddSpellTypes(List<SpellTypeData> spellTypes) => spellTypes.ForEach(type => SpellTypeDataMap.Add(type.Id, type));
}

public static class IconDataBase
{
    public static readonly Dictionary<string, IconData> IconDataMap = new();

    public static void AddIcons(List<IconData> icons) => icons.ForEach(icon => IconDataMap.Add(icon.Id, icon));
}

public static class VfxSpritesAnimationDataBase
{
    public static readonly Dictionary<string, VfxSpritesAnimationModel> AnimationDataMap = new();

    public static void AddVfxSpriteAnimations(List<VfxSpritesAnimationModel> animations) => animations.ForEach(animation => AnimationDataMap.Add(animation.Id, animation));

    public static VfxSpritesAnimationModel? GetVfxSpritesAnimationOrNull(string id) => AnimationDataMap.GetValueOrDefault(id);
}
