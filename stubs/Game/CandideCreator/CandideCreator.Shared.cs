// Stand-in for the game, not its code: the shared content lookup, its backup folder and default maps.
using Microsoft.Xna.Framework.Graphics;

namespace CandideCreator.Shared;

public static class Content
{
    public static Texture2D? DefaultNormalMap { get; set; }
    public static Texture2D? DefaultMetalMap { get; set; }
    public static GraphicsDevice? BackupGraphicsDevice { get; set; }
    public static string? BackupContentPath { get; set; }
    public static bool PreferBackupContent { get; set; }

    public static Texture2D TextureFromFile(string path, string name)
    {
        var texture = Texture2D.FromFile(BackupGraphicsDevice, path);
        texture.Name = name;
        return texture;
    }

    /// <summary>
    /// Returns the .png of the path under the backup content folder, or null when there is none.
    /// </summary>
    public static Texture2D? TryLoadBackUpTexture(string path)
    {
        if (BackupContentPath == null || BackupGraphicsDevice == null)
            return null;

        var filePath = Path.Join(BackupContentPath, path + ".png");
        return File.Exists(filePath) ? TextureFromFile(filePath, path) : null;
    }
}
