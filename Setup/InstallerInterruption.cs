using System;

/// <summary>
/// Cancellation state of one install attempt; a new instance per click is also the attempt's
/// identity. A cancel is accepted until the terminal drain begins: a point whose name ends in
/// "-drain" (the publish commit, system integration) or BeginTerminalDrain starts it, and from
/// then on Observe no longer throws and cancellation is refused.
/// </summary>
internal sealed class InstallerInterruption
{
    private readonly object gate = new object();
    private readonly Action<string> log;
    private bool cancellationAccepted;
    private volatile bool draining;

    internal InstallerInterruption(Action<string> log)
    {
        this.log = log;
    }

    public bool IsDraining { get { return draining; } }

    public void Observe(string point)
    {
        bool beganDrain = false;
        lock (gate)
        {
            if (draining) return;
            if (cancellationAccepted) throw new OperationCanceledException("INSTALL_CANCELED_AT:" + point);
            if (point != null && point.EndsWith("-drain", StringComparison.Ordinal))
            {
                draining = true;
                beganDrain = true;
            }
        }
        // The log runs outside the lock: it may wait for the UI thread, which takes the lock in
        // TryRequestCancellation.
        if (beganDrain) Log("INSTALL_TERMINAL_DRAIN_BEGIN point=" + point);
    }

    public bool TryRequestCancellation(string entry)
    {
        lock (gate)
        {
            if (draining) return false;
            cancellationAccepted = true;
        }
        Log("INSTALL_CANCEL_ACCEPTED entry=" + entry);
        return true;
    }

    public void BeginTerminalDrain(string reason)
    {
        lock (gate)
        {
            if (draining) return;
            draining = true;
        }
        Log("INSTALL_TERMINAL_DRAIN_BEGIN reason=" + reason);
    }

    private void Log(string line)
    {
        if (log != null) log(line);
    }
}
