/*
 * Wraps a Session whose send callback decodes each outgoing message into a list kept per peer
 * number, so tests speak as any peer with Say and read back the last message of a type.
 * StartDelayMs is set to 0.
 */
using Monarch.Core.Net;

namespace Core.Tests;

/// <summary>
/// A Session with numbered peers, each keeping what the room sent it.
/// </summary>
public sealed class Room
{
    public readonly Dictionary<int, List<Msg>> Inbox = [];
    public readonly Session Session;

    public Room(bool hostOwnsRoom = true) =>
        Session = new Session("Room", (peer, data) => Got(peer).Add(Msg.Decode(data)!), hostOwnsRoom) { StartDelayMs = 0 };

    public List<Msg> Got(int peer) => Inbox.TryGetValue(peer, out var list) ? list : Inbox[peer] = [];

    public void Say(int peer, Msg m) => Session.OnMessage(peer, m.Encode());

    public Msg Last(int peer, string t) => Got(peer).Last(m => m.T == t);

    public RoomView View(int peer) => Last(peer, "room").Room!;

    public void Hello(int peer, string name, string? token = null) => Say(peer, new Msg("hello") { Name = name, Token = token });
}
