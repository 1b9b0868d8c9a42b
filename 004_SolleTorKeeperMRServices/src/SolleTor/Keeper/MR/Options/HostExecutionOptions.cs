/*
 * Turns the host's command-line arguments into an immutable options object. Recognized switches
 * set flags, and every other argument is kept in order in ForwardedArgs. --once and both forms of
 * --run-for also turn on console mode, and --once combined with --run-for is rejected once the
 * loop has finished. Missing or invalid values throw ArgumentException from the helper methods.
 */
namespace SolleTor.Keeper.MR.Options;

public sealed class HostExecutionOptions
{
    public static string UsageText =>
        "SolleTor monitor host options:\n" +
        "  --console                    Run interactively instead of using Service Control Manager.\n" +
        "  --once                       Run a single sweep/evaluation cycle, then stop.\n" +
        "  --run-for-seconds <seconds>  Stop the host after the given number of seconds.\n" +
        "  --run-for <hh:mm:ss>         Stop the host after the given duration.\n" +
        "  --help                       Show this help text.";

    public bool RunInConsole { get; init; }
    public bool RunOnce { get; init; }
    public TimeSpan? RunFor { get; init; }
    public bool ShowHelp { get; init; }
    /// <summary>
    /// Holds the unrecognized arguments in their original order, for passing on to other code.
    /// </summary>
    public string[] ForwardedArgs { get; init; } = [];

    public static HostExecutionOptions Parse(string[] args)
    {
        var forwardedArgs = new List<string>();
        var runInConsole = false;
        var runOnce = false;
        TimeSpan? runFor = null;
        var showHelp = false;

        // The separate-value forms advance index themselves with ++index, so their value is not
        // read again as an argument.
        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];

            switch (argument)
            {
                case "--console":
                    runInConsole = true;
                    continue;
                case "--once":
                    runOnce = true;
                    runInConsole = true;
                    continue;
                case "--help":
                case "-h":
                case "/?":
                    showHelp = true;
                    continue;
                case "--run-for-seconds":
                    // "--run-for-seconds 30" consumes the next argument and gives 30 s; when the
                    // switch is repeated, the last one wins.
                    runFor = ParsePositiveSeconds(RequireValue(args, ++index, argument), argument);
                    runInConsole = true;
                    continue;
                case "--run-for":
                    runFor = ParsePositiveDuration(RequireValue(args, ++index, argument), argument);
                    runInConsole = true;
                    continue;
            }

            // The "=" form is parsed by its prefix: "--run-for-seconds=90" gives 90 s, and
            // "--run-for-seconds=" fails the integer parse and throws.
            if (argument.StartsWith("--run-for-seconds=", StringComparison.Ordinal))
            {
                runFor = ParsePositiveSeconds(argument["--run-for-seconds=".Length..], "--run-for-seconds");
                runInConsole = true;
                continue;
            }

            if (argument.StartsWith("--run-for=", StringComparison.Ordinal))
            {
                runFor = ParsePositiveDuration(argument["--run-for=".Length..], "--run-for");
                runInConsole = true;
                continue;
            }

            forwardedArgs.Add(argument);
        }

        // The check runs after the loop, so the order of the two switches makes no difference.
        if (runOnce && runFor is not null)
        {
            throw new ArgumentException("Use either --once or --run-for, not both.");
        }

        return new HostExecutionOptions
        {
            RunInConsole = runInConsole,
            RunOnce = runOnce,
            RunFor = runFor,
            ShowHelp = showHelp,
            ForwardedArgs = forwardedArgs.ToArray()
        };
    }

    private static string RequireValue(string[] args, int index, string argumentName)
    {
        // A missing or blank value throws. A following switch is taken as the value, so
        // "--run-for-seconds --once" fails later in the parse step instead.
        if (index >= args.Length || string.IsNullOrWhiteSpace(args[index]))
        {
            throw new ArgumentException($"{argumentName} requires a value.");
        }

        return args[index];
    }

    private static TimeSpan ParsePositiveSeconds(string value, string argumentName)
    {
        // Rejects zero, negative and non-integer input, and out-of-range numbers fail TryParse.
        if (!int.TryParse(value, out var seconds) || seconds <= 0)
        {
            throw new ArgumentException($"{argumentName} must be a positive integer number of seconds.");
        }

        return TimeSpan.FromSeconds(seconds);
    }

    private static TimeSpan ParsePositiveDuration(string value, string argumentName)
    {
        // TimeSpan.TryParse reads "00:00:30" as 30 s, but it reads a bare "30" as 30 days.
        if (!TimeSpan.TryParse(value, out var duration) || duration <= TimeSpan.Zero)
        {
            throw new ArgumentException($"{argumentName} must be a positive TimeSpan such as 00:00:30.");
        }

        return duration;
    }
}
