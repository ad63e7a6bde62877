/*
 * Tests that spell effects registered with RomesteadContent.Spells.RegisterEffect become spell
 * data whose SpellTypeArgs is a ScriptedSpellArgs naming the effect. They also check that the
 * game's client and server spell types use that name to find and call the mod's CanCast and OnCast
 * callbacks. Stages run twice, server stages followed by the client stage on the graphics thread,
 * before any spell data is read. ClientSpell and ServerSpell resolve a spell id to its shared
 * spell type through SpellTypeId, and the cast context selects the effect.
 */
using Candide.Combat;
using Candide.Database;
using CandideServer.Database;
using CandideServer.Models.Spells;
using RomesteadContentFramework.Api;
using Shared.Combat.Projectiles;
using Shared.Combat.Spells;
using Shared.Combat.Spells.Casting;
using Shared.Combat.Spells.Parameters;
using Shared.Data;
using Shared.Helpers;
using Shared.Text;
using Xunit;

namespace RomesteadContentFramework.Tests;

public sealed class SpellTests : GameTests
{
    [Fact]
    public void AGameCastRunsTheModsCallbacksOnClientAndServer()
    {
        var calls = new List<string>();
        // Compared by reference in the callbacks to prove the caller's args object reaches both
        // sides.
        var args = new CastSpellArgs();
        RomesteadContent.Spells.RegisterEffect("test:spark", "Spark", options =>
        {
            options.CanCastClient = context => { calls.Add("can client"); return CanCastSpellResult.Success; };
            options.OnClientCast = context => calls.Add("client " + (context.CastSpellArgs == args));
            options.CanCastServer = context => { calls.Add("can server"); return CanCastSpellResult.Success; };
            options.OnServerCast = context => calls.Add("server " + (context.CastSpellArgs == args));
            options.CastSoundEffect = "zap";
            // A negative duration is expected to be stored as 0.
            options.SpellDuration = -2;
        });
        RunStagesTwice();

        var spell = SpellDataBase.DataMap["test:spark"];
        // DisplayName holds a string key, not the text, and CanHit is expected to default to
        // Friendly.
        Assert.Equal(("test:spark*spell:name", 0f, "zap", ProjectileHitFlags.Friendly), (spell.DisplayName, spell.SpellDuration, spell.CastSoundEffect, spell.CanHit));
        Assert.Equal("Spark", StringDefinitions.Strings["test:spark*spell:name"].Text);
        Assert.Equal("test:spark", ((ScriptedSpellArgs)spell.SpellTypeArgs!).Script);
        // The context carries the ScriptedSpellArgs that tell the spell type which effect to run.
        var context = new SpellCastingContext { SpellTypeArgs = spell.SpellTypeArgs };
        Assert.Equal(CanCastSpellResult.Success, ClientSpell("test:spark").TryCast(new ClientProjectileSystem(), context, args));
        Assert.Equal(CanCastSpellResult.Success, ServerSpell("test:spark").TryCast(new ProjectileSystem(), new ServerSpellCastingContext { Context = context }, args));
        // On each side, CanCast runs before its OnCast.
        Assert.Equal(new[] { "can client", "client True", "can server", "server True" }, calls);
    }

    [Fact]
    public void ARefusalStopsTheCastAndMissingOrThrowingCallbacksAnswerWithoutReachingTheGame()
    {
        var casts = 0;
        RomesteadContent.Spells.RegisterEffect("test:fizzle", "Fizzle", options =>
        {
            // A server refusal must return Cannot and keep OnServerCast from running.
            options.CanCastServer = context => CanCastSpellResult.Cannot;
            options.OnServerCast = context => casts++;
            // A throwing client CanCast yields Failure and a log line, and OnClientCast never
            // runs.
            options.CanCastClient = context => throw new InvalidOperationException("no mana");
            options.OnClientCast = context => casts++;
        });
        RomesteadContent.Spells.RegisterEffect("test:boom", "Boom", options => options.OnClientCast = context => throw new InvalidOperationException("kaboom"));
        RunStagesTwice();
        var fizzle = new SpellCastingContext { SpellTypeArgs = SpellDataBase.DataMap["test:fizzle"].SpellTypeArgs };
        // Names an effect that was never registered, so the client cast answers Cannot.
        var missing = new SpellCastingContext { SpellTypeArgs = new ScriptedSpellArgs { Script = "test:no_such_spell" } };
        var boom = new SpellCastingContext { SpellTypeArgs = SpellDataBase.DataMap["test:boom"].SpellTypeArgs };

        var log = TestGame.Logged(() =>
        {
            Assert.Equal(CanCastSpellResult.Cannot, ServerSpell("test:fizzle").TryCast(new ProjectileSystem(), new ServerSpellCastingContext { Context = fizzle }, new CastSpellArgs()));
            Assert.Equal(CanCastSpellResult.Failure, ClientSpell("test:fizzle").TryCast(new ClientProjectileSystem(), fizzle, new CastSpellArgs()));
            // The fizzle spell type is used with the missing context, so the effect is looked up
            // from the context's args, not from the spell type.
            Assert.Equal(CanCastSpellResult.Cannot, ClientSpell("test:fizzle").TryCast(new ClientProjectileSystem(), missing, new CastSpellArgs()));
            // Boom has no CanCast, so the cast goes ahead; its OnClientCast throws, yet TryCast
            // still returns Success and only logs.
            Assert.Equal(CanCastSpellResult.Success, ClientSpell("test:boom").TryCast(new ClientProjectileSystem(), boom, new CastSpellArgs()));
        });

        // Neither fizzle OnCast ran: the server cast was refused and the client CanCast threw.
        Assert.Equal(0, casts);
        Assert.Contains("Custom client effect 'test:fizzle' CanCast failed: no mana", log);
        Assert.Contains("Cannot cast missing custom client effect.", log);
        Assert.Contains("Custom client effect 'test:boom' failed: kaboom", log);
    }

    private static void RunStagesTwice()
    {
        // Each pass runs the server stages and then the client stage; the assertions must hold
        // after a repeated pass.
        for (var pass = 0; pass < 2; pass++)
        {
            TestGame.RunServerStages();
            TestGame.RunClientStage();
        }
    }

    /// <summary>
    /// The client spell type comes from SpellTypesDataBase, and the server one from
    /// ServerSpellTypesDataBase under the same SpellTypeId.
    /// </summary>
    private static Candide.GameModels.Models.Spells.AbstractSpell ClientSpell(string spellId)
        => SpellTypesDataBase.SpellTypeDataMap[SpellDataBase.DataMap[spellId].SpellTypeId!].Spell!;

    private static AbstractServerSpell ServerSpell(string spellId)
        => ServerSpellTypesDataBase.ServerSpellTypeDataMap[SpellDataBase.DataMap[spellId].SpellTypeId!].Spell!;
}
