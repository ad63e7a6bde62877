// Stand-in for the game, not its code: server spell types and server drop tables.
using CandideServer.Models.Spells;
using Shared.Models.DropTables;

namespace CandideServer.Data.DataModels;

public sealed class ServerSpellTypeData
{
    public string Id { get; set; } = "";
    public AbstractServerSpell? Spell { get; set; }
}

public sealed class ServerDropTableData
{
    public string Id { get; set; } = "";
    public DropTableSystem DropTable { get; set; } = new();
}
