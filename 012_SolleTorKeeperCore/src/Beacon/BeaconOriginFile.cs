namespace SolleTor.Keeper.Core.Beacon;

/// <summary>
/// A text file holding the origin the service beacons send to, for the other Keeper programs on
/// the machine.
/// </summary>
public static class BeaconOriginFile
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SolleTor", "state", "beacon-origin.txt");
}

public static class BeaconOriginFileWriter
{
    /// <summary>Writes the origin, or an empty file when there is none; best-effort, never throws.</summary>
    public static void Write(string path, Uri? origin)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, origin?.AbsoluteUri ?? string.Empty);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
