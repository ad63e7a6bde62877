// Stand-in for the game, not its code: the client's globals, set by the host.
using CandideCreator.Shared.Serialization;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Candide;

public static class Globals
{
    public static GraphicsDevice? GraphicsDevice { get; set; }
    public static ContentManager? ContentManager { get; set; }
    public static string? ContentPath { get; set; }
    public static CandideReflection? Reflection { get; set; }
}
