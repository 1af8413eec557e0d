using System;
using Monarch.Core.Sim;

/// <summary>The authoritative Game for the match now being played — nothing to ask when
/// that is a server we are not running, which is the only reason anything here holds back.</summary>
public static class DevHost
{
    public static Game Host => Net.Instance.Practice?.Session.Match?.Game;

    public static T Both<T>(Func<Game, T> change)
    {
        var h = Host;
        // The host game is changed only when it is a separate object, so a shared Game is not
        // changed twice; the result always comes from World.Game.
        if (h != null && h != World.Game) change(h);
        return change(World.Game);
    }

    public static void Both(Action<Game> change) =>
        Both(g => { change(g); return 0; });
}
