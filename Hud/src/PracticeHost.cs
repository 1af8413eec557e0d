using Monarch.Core.Net;

/// <summary>
/// A self-contained game: a Session with one player slot, and the client standing in
/// for the server.
/// </summary>
public sealed class PracticeHost
{
    public Session Session { get; }
    public LocalConnection Local { get; }

    public PracticeHost()
    {
        // The callback reads Local, which is only assigned below, so the session must not send
        // anything before this constructor finishes.
        Session = new Session("Practice", (to, data) =>
        {
            // One slot: everything the session sends out is headed for the person at the screen.
            if (to == 1) Local.Deliver(data);
        }, true)
        {
            // A short beat before play begins.
            StartDelayMs = 300,
        };
        Local = new LocalConnection(this);
    }

    /// <summary>
    /// Practice has no clock of its own; the session advances only when this is called with the
    /// caller's milliseconds.
    /// </summary>
    public void Update(double nowMs) => Session.Update(nowMs);
}
