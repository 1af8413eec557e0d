/*
	Connection.cs: the link a game talks through, and the in-process
	one that reaches a local practice host directly.
*/
using System.Collections.Generic;
using Monarch.Core.Net;

public abstract class Connection
{
	/// <summary>
	/// Filled by subclasses and drained one message per TryReceive call, oldest first; TryReceive
	/// returns false once it is empty.
	/// </summary>
	protected readonly Queue<Msg> Inbox = new();

	public bool Connected { get; protected set; }
	public string Token { get; set; }
	public double RttMs { get; protected set; } = 60;
	public string Status { get; protected set; } = "";
	public string Name { get; set; } = "Monarch";

	public abstract void Send(Msg m);
	public abstract void Poll(double nowMs);
	public abstract void Close();

	public bool TryReceive(out Msg m) => Inbox.TryDequeue(out m);

	protected Msg Hello() => new Msg("hello") { Name = Name, Token = Token };
}

public sealed class LocalConnection : Connection
{
	public const int PeerId = 1;

	readonly PracticeHost _host;
	bool _helloSent;

	public LocalConnection(PracticeHost host)
	{
		_host = host;
		RttMs = 0;
		Connected = true;
	}

	/// <summary>
	/// Messages that decode to null are dropped without reaching Inbox.
	/// </summary>
	internal void Deliver(byte[] data)
	{
		var msg = Msg.Decode(data);
		if (msg != null) Inbox.Enqueue(msg);
	}

	/// <summary>
	/// Every message goes to the host's session under the same PeerId, encoded first.
	/// </summary>
	public override void Send(Msg m) => _host.Session.OnMessage(PeerId, m.Encode());

	/// <summary>
	/// Only the first Poll does anything: it sends one hello, so Name and Token must be set before
	/// that call.
	/// </summary>
	public override void Poll(double nowMs)
	{
		if (_helloSent) return;
		_helloSent = true;
		Send(Hello());
	}

	public override void Close() => Send(new Msg("leave"));
}
