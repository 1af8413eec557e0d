using Monarch.Core;
using Monarch.Core.Sim;

namespace Core.Tests;

public class BattleTests
{
    // Open grass in the middle of Twin Fords, nobody's land.
    private static readonly Cell Field = new(30, 40);

    // Every seat human, so no computer moves a king or a unit with an order.
    private static Game New(int partner = 0) =>
        new(new GameSettings { MapId = "twin-fords", Seed = 11, Human = [true, true, true, true], Partner = partner });

    // A tick as MatchHost runs it, keeping the events a replica would show.
    private static List<GameEvent> Tick(Game game, params Command[] commands)
    {
        foreach (var c in commands) game.Apply(c);
        game.Tick();
        return game.TakeEvents();
    }

    // A unit of kingdom k that stands by where it is.
    private static Piece Stand(Game game, int k, Cell at, int strength)
    {
        var unit = game.SpawnUnit(k, at, strength);
        game.Order(unit, OrderType.Standby, at);
        return unit;
    }

    // Kingdom k sends its units to the tile: a move, or an attack on whatever is there.
    private static Command Go(int k, Cell tile, Piece unit)
    {
        var c = Command.Orders([unit.Id], OrderType.Standby, tile);
        c.K = k;
        return c;
    }

    [Fact]
    public void AFightTradesBlowsUntilOneFallsWhereItStood()
    {
        var game = New();
        var red = Stand(game, 0, Field, 800);
        var blue = Stand(game, 1, Field + new Cell(1, 0), 160);
        Tick(game, Go(0, blue.Tile, red));
        // 800 / 8 = 100 struck; the 60 left answer 60 / 16 = 3. The attacker stays put.
        Assert.Equal((Field, 797, 60), (red.Tile, red.Strength, blue.Strength));
        Tick(game);
        Assert.True(blue.Dead);
        Assert.Contains(blue, game.State.Pieces);
        Assert.Null(game.PieceAt(blue.Tile));
        Tick(game);
        Assert.Equal(blue.Tile, red.Tile);

        // A loss: 10 strikes 1 and falls to the answer, 999 / 16 = 62 (on Blue's land, where
        // Blue's unit doesn't waste away).
        var strong = Stand(game, 1, new Cell(9, 9), 1000);
        var weak = Stand(game, 0, new Cell(10, 10), 10);
        Tick(game, Go(0, strong.Tile, weak));
        Assert.Equal((true, 999), (weak.Dead, strong.Strength));
        // A battle is fought to a death and won by the one left standing.
        Assert.Equal((2, 1, 2, 1), (game.KingdomOf(0).BattlesFought, game.KingdomOf(0).BattlesWon,
            game.KingdomOf(1).BattlesFought, game.KingdomOf(1).BattlesWon));

        // The sweep clears the corpses away.
        for (int i = 0; i < Game.SweepTicks; i++) game.Tick();
        Assert.DoesNotContain(game.State.Pieces, p => p.Dead);
    }

    [Fact]
    public void AKingAtHisCastleIsStruckAndAnswersHarderCallsForHelpAndHeals()
    {
        var game = New();
        var king = game.KingOf(0)!;
        var castle = game.Castles[0];
        var blue = Stand(game, 1, castle + new Cell(1, -1), 400);
        var events = Tick(game, Go(1, castle, blue));
        // 400 / 4 = 100 struck; 900 / 8 = 112 answered.
        Assert.Equal((900, 288), (king.Strength, blue.Strength));
        Assert.Contains(new GameEvent(EventKind.KingAttacked, 0, 1, castle), events);
        Assert.True(king.CallingForHelp);

        while (!blue.Dead) Tick(game);
        Assert.Equal((1, 1), (game.KingdomOf(0).BattlesWon, game.KingdomOf(1).BattlesFought));
        Assert.False(king.CallingForHelp);
        // LeaderStartStrength / LeaderHealDivisor = 125 a day back up to full.
        Tick(game);
        Tick(game);
        Assert.Equal(Rules.LeaderStartStrength, king.Strength);
    }

    [Fact]
    public void EnemyBasesAreRazedByUnitsAndMonstersButAlliesNeitherFightNorRaid()
    {
        var game = New(partner: 1);
        var yellowBase = game.Map.StartingBases(3)[0];
        var raider = Stand(game, 0, yellowBase + new Cell(-1, -1), 300);
        var greenBase = game.Map.StartingBases(2)[0];
        game.State.Pieces.Add(new Piece
        {
            Id = game.State.NextId++, Kind = PieceKind.Monster, Kingdom = Piece.MonsterKingdom,
            Strength = Rules.MonsterStrength, Tile = greenBase + new Cell(-1, 0), Facing = new Cell(1, 0), WalkLeft = 5,
        });
        var events = Tick(game, Go(0, yellowBase, raider));
        Assert.Contains(new GameEvent(EventKind.BaseRazed, 3, 0, yellowBase), events);
        Assert.Contains(new GameEvent(EventKind.BaseRazed, 2, Piece.MonsterKingdom, greenBase), events);
        Assert.Null(game.BaseAt(yellowBase));
        Assert.Null(game.BaseAt(greenBase));
        // The raid took the step; the next one goes onto the ruins.
        Tick(game);
        Assert.Equal(yellowBase, raider.Tile);

        // Blue is Red's ally: walking into its unit is no attack, onto its base no raid.
        var blueBase = game.Map.StartingBases(1)[0];
        var friend = Stand(game, 1, blueBase + new Cell(2, 0), 300);
        var red = Stand(game, 0, blueBase + new Cell(3, 0), 300);
        Tick(game, Go(0, friend.Tile, red));
        Assert.Equal((300, 300), (red.Strength, friend.Strength));
        Tick(game, Go(0, blueBase, red));
        while (red.Tile != blueBase) Tick(game);
        Assert.Equal(1, game.BaseAt(blueBase)?.Kingdom);
    }

    [Fact]
    public void AKingWhoFallsTakesHisKingdomWithHim()
    {
        var game = New();
        var king = game.KingOf(1)!;
        game.Teleport(king, Field);
        var blueUnit = Stand(game, 1, Field + new Cell(5, 5), 300);
        var red = Stand(game, 0, Field + new Cell(-1, 0), 5000);
        var events = Tick(game, Go(0, Field, red));
        // In the field he is struck with AttackDivisor: 5000 / 8 = 625.
        Assert.Equal(375, king.Strength);
        Assert.Contains(new GameEvent(EventKind.KingAttacked, 1, 0, Field), events);

        events = Tick(game);
        Assert.True(king.Dead);
        Assert.Null(game.KingOf(1));
        Assert.Contains(new GameEvent(EventKind.KingdomFell, 1, 0, game.Castles[1]), events);
        Assert.DoesNotContain(events, e => e.Kind == EventKind.AlliancesBroken);
        var blue = game.KingdomOf(1);
        Assert.Equal((false, 1), (blue.Alive, blue.FellOnDay));
        // Its units disband and its bases are gone; its castle holds no land once the sweep passes.
        Assert.DoesNotContain(blueUnit, game.State.Pieces);
        Assert.Equal((0, 0), (game.Population(1), game.BaseCount(1)));
        for (int i = 0; i < Game.SweepTicks; i++) game.Tick();
        Assert.Equal(-1, game.OwnerAt(game.Castles[1]));
        Assert.False(game.State.Over);
    }

    [Fact]
    public void StormedCastlesFallTheSecondFallBreaksAlliancesAndTheLastStandingWins()
    {
        var game = New(partner: 3);
        var ally = Stand(game, 3, Field, 40);
        var red = Stand(game, 0, Field + new Cell(-1, 0), 500);
        Tick(game, Go(0, Field, red));
        Assert.Equal((500, 40), (red.Strength, ally.Strength));

        // A castle whose king is away is stormed from its gate, and its kingdom falls.
        List<GameEvent> Storm(int k)
        {
            var castle = game.Castles[k];
            game.Teleport(game.KingOf(k)!, castle + new Cell(2, 0));
            return Tick(game, Go(0, castle, Stand(game, 0, castle + Cell.Down, 500)));
        }
        var events = Storm(1);
        Assert.Contains(new GameEvent(EventKind.KingdomFell, 1, 0, game.Castles[1]), events);
        Assert.Equal(3, game.KingdomOf(0).Ally);
        events = Storm(2);
        Assert.Contains(new GameEvent(EventKind.AlliancesBroken, -1, -1, default), events);
        Assert.All(game.State.Kingdoms, k => Assert.Equal(-1, k.Ally));
        // The unit that waited behind its ally now strikes it down.
        Tick(game);
        Assert.True(ally.Dead);

        events = Storm(3);
        Assert.Contains(new GameEvent(EventKind.GameOver, 0, -1, game.Castles[0]), events);
        Assert.Equal((true, 0), (game.State.Over, game.State.Winner));
    }

    [Fact]
    public void AnOpenDenReleasesAMonsterThatWalksAndRestsWhileASealedOneStaysQuiet()
    {
        var game = New();
        // No bases, so no units come out to meet the monster.
        game.State.Bases.Clear();
        var quiet = game.State.Caves[0];
        quiet.Sealed = true;
        var den = game.State.Caves[1];
        int ticks = 0;
        List<GameEvent> events;
        do
        {
            events = Tick(game);
            ticks++;
        } while (!events.Any(e => e.Kind == EventKind.MonsterReleased));
        // From CaveCounterStart up to CaveSpawnAt by CaveCounterStep: 15 passes of the sweep.
        Assert.Equal(15 * Game.SweepTicks, ticks);
        Assert.Equal(new GameEvent(EventKind.MonsterReleased, -1, -1, den.Cell), events.Single(e => e.Kind == EventKind.MonsterReleased));
        Assert.Equal((Rules.CaveCounterStart, Rules.CaveCounterStart), (den.Counter, quiet.Counter));
        var monster = game.State.Pieces.Single(p => p.IsMonster);
        Assert.Equal((Piece.MonsterKingdom, Rules.MonsterStrength), (monster.Kingdom, monster.Strength));

        // A step a tick while it walks; at a walk's end maybe a rest, standing still.
        int rested = 0;
        for (int i = 0; i < 200; i++)
        {
            var (tile, walk, rest) = (monster.Tile, monster.WalkLeft, monster.Resting);
            Tick(game);
            Assert.InRange(Cell.Chebyshev(tile, monster.Tile), 0, 1);
            Assert.InRange(monster.Resting, 0, Rules.MonsterRestMax);
            if (rest > 0) Assert.Equal(tile, monster.Tile);
            else if (walk > 0) Assert.Equal(walk - 1, monster.WalkLeft);
            else Assert.InRange(monster.WalkLeft, Rules.MonsterWalkMin - 1, Rules.MonsterWalkMax - 1);
            if (rest > 0) rested++;
        }
        Assert.InRange(rested, 1, 199);
        Assert.DoesNotContain(game.State.Pieces, p => p.IsMonster && p.Tile == quiet.Cell);
    }
}
