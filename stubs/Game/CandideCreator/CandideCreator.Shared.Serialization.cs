// Stand-in for the game, not its code: reads the stand-in's JSON worlds and their extra data.
using System.Text.Json;
using CandideCreator.Shared.Models;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Shared.Utility;

namespace CandideCreator.Shared.Serialization;

/// <summary>
/// Says, per model type, as which type that model's extra data is read.
/// </summary>
public sealed class CandideReflection
{
    internal Dictionary<Type, Type> ExtraDataTypes { get; } = new();

    public TypeConfiguration Configure<T>() => new(this, typeof(T));

    public sealed class TypeConfiguration
    {
        private readonly CandideReflection reflection;
        private readonly Type type;

        internal TypeConfiguration(CandideReflection reflection, Type type)
        {
            this.reflection = reflection;
            this.type = type;
        }

        public TypeConfiguration SetExtraDataType<TExtra>()
        {
            reflection.ExtraDataTypes[type] = typeof(TExtra);
            return this;
        }
    }
}

public sealed class CandideDeserializer
{
    private CandideReflection? reflection;

    /// <summary>
    /// The stand-in's worlds hold no textures, so the device and content manager are not used.
    /// </summary>
    public CandideDeserializer(GraphicsDevice? graphicsDevice, ContentManager? contentManager)
    {
    }

    public T? Deserialize<T>(CandideReflection reflection, Stream stream, bool compressed)
    {
        this.reflection = reflection;
        return JsonSerializer.Deserialize<T>(stream, StandInJson.Options);
    }

    /// <summary>
    /// Returns the object's extra data as the type configured for its type, or null where none is.
    /// </summary>
    public object? GetExtraData(object obj)
    {
        var extraData = obj switch
        {
            World world => world.ExtraData,
            WorldDoodad doodad => doodad.ExtraData,
            _ => null
        };
        if (extraData == null || reflection == null || !reflection.ExtraDataTypes.TryGetValue(obj.GetType(), out var type))
            return null;

        return extraData.Value.Deserialize(type, StandInJson.Options);
    }
}
