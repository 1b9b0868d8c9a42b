using System.Text.Json;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Reads and replaces the small JSON state files the stores keep under the data root.
/// </summary>
internal static class MonitorStateFile
{
    internal static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// A missing, unreadable or corrupt file reads as null, so a store starts empty instead of
    /// failing the service.
    /// </summary>
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), SerializerOptions) : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        return WriteTextAsync(path, JsonSerializer.Serialize(value, SerializerOptions), cancellationToken);
    }

    /// <summary>
    /// Written to a uniquely named temporary file and moved over the target, so a reader never sees
    /// half a file.
    /// </summary>
    public static async Task WriteTextAsync(string path, string text, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllTextAsync(temporaryPath, text, cancellationToken);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
