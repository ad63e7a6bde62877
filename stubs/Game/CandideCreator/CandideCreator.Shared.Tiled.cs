// Stand-in for the game, not its code: reads the size of a Tiled .tmx map.
using System.Globalization;
using System.Xml;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace CandideCreator.Shared.Tiled;

public sealed class TiledMap
{
    public int HorizontalTiles { get; set; }
    public int VerticalTiles { get; set; }
    public int TileWidth { get; set; }
    public int TileHeight { get; set; }
    public int PixelWidth => HorizontalTiles * TileWidth;
    public int PixelHeight => VerticalTiles * TileHeight;
}

public sealed class TiledMapParser
{
    /// <summary>
    /// The stand-in loads no tile sets, so the content manager is not used.
    /// </summary>
    public TiledMapParser(ContentManager contentManager)
    {
    }

    public TiledMap ParseXml(XmlDocument document, GraphicsDevice graphicsDevice) => ParseXMLDataOnly(document);

    /// <summary>
    /// Reads width, height, tilewidth and tileheight of the map element.
    /// </summary>
    public static TiledMap ParseXMLDataOnly(XmlDocument document)
    {
        var map = document.DocumentElement ?? throw new XmlException("The .tmx file has no map element.");
        int Read(string name) => int.Parse(map.GetAttribute(name), CultureInfo.InvariantCulture);
        return new TiledMap
        {
            HorizontalTiles = Read("width"),
            VerticalTiles = Read("height"),
            TileWidth = Read("tilewidth"),
            TileHeight = Read("tileheight")
        };
    }
}
