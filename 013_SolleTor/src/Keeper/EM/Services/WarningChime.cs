using System.Runtime.InteropServices;

namespace SolleTor.Keeper.EM.Services;

/// <summary>
/// Plays the system warning sound for a last-chance warning, and tells whether anyone could
/// have heard it.
/// </summary>
public static class WarningChime
{
    private const uint SndAsync = 0x0001;
    private const uint SndNoDefault = 0x0002;
    private const uint SndAlias = 0x00010000;

    [DllImport("winmm.dll")]
    private static extern uint waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PlaySound(string sound, nint module, uint flags);

    /// <param name="Outcome">"played", "play_failed" or "no_output_device".</param>
    /// <param name="OutputDevices">The number of audio output devices.</param>
    public sealed record Result(string Outcome, int OutputDevices, bool CouldBeAudible);

    public static Result Play()
    {
        var outputDevices = (int)waveOutGetNumDevs();
        if (outputDevices == 0)
        {
            return new Result("no_output_device", 0, false);
        }

        var played = PlaySound("SystemExclamation", nint.Zero, SndAlias | SndAsync | SndNoDefault);
        return new Result(played ? "played" : "play_failed", outputDevices, played);
    }
}
