namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// After a child's time request goes to the parent, the answer is awaited for a while: during this
/// window remote sync stays out of its idle mode so the answer arrives promptly.
/// </summary>
public sealed class RequestAnswerWindow
{
    public static readonly TimeSpan Length = TimeSpan.FromMinutes(15);

    private long _openUntilUtcTicks;

    /// <summary>
    /// Opening again extends the window from the new moment; it never shortens it.
    /// </summary>
    public void Open(DateTimeOffset nowUtc)
    {
        var until = (nowUtc + Length).UtcTicks;
        long current;
        do
        {
            current = Interlocked.Read(ref _openUntilUtcTicks);
            if (current >= until)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref _openUntilUtcTicks, until, current) != current);
    }

    public bool IsOpen(DateTimeOffset nowUtc) => nowUtc.UtcTicks < Interlocked.Read(ref _openUntilUtcTicks);
}
