// Stand-in for the game, not its code: the string table and the language switch.
using System.Runtime.CompilerServices;

namespace Shared.Text;

public sealed class StringDefinition
{
    public StringDefinition(string text)
    {
        Text = text;
    }

    public string Text { get; }
}

public static class StringDefinitions
{
    public static readonly Dictionary<string, StringDefinition> Strings = new();
}

public static class LocalizationManager
{
    /// <summary>
    /// Load stage 6. The game replaces its string table with the language's strings; the stand-in
    /// has no string files, so the table is left empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetLocalization(string language)
    {
        StringDefinitions.Strings.Clear();
    }
}
