/*
 * Saves a diagnostic report archive document as an indented JSON file under a fixed root
 * directory. It writes to a ".tmp" sibling first and then moves that file into place, so the final
 * name appears only after serialization has finished. The file name joins the archive timestamp,
 * the context machine name and the archive ID, and each segment is cleaned of characters the file
 * system rejects. On any failure the temporary file is removed and the exception is rethrown. On
 * success a result carries the ID, the final path and the archive time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Core;

public sealed class FileSystemDiagnosticReportArchive : IDiagnosticReportArchive
{
    private readonly string _archiveRootPath;
    private readonly JsonSerializerOptions _serializerOptions;

    public FileSystemDiagnosticReportArchive(
        string archiveRootPath,
        JsonSerializerOptions? serializerOptions = null)
    {
        if (string.IsNullOrWhiteSpace(archiveRootPath))
        {
            throw new ArgumentException("Archive root path is required.", nameof(archiveRootPath));
        }

        // Relative roots are resolved against the current directory once, at construction, not
        // again at each save.
        _archiveRootPath = Path.GetFullPath(archiveRootPath);
        _serializerOptions = serializerOptions ?? CreateSerializerOptions();
    }

    public async Task<DiagnosticReportArchiveSaveResult> SaveAsync(
        Contracts.DiagnosticReportArchiveDocument document,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (string.IsNullOrWhiteSpace(document.ArchiveId))
        {
            throw new ArgumentException("Archive ID is required.", nameof(document));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The root is created on every save, so a root removed after construction comes back; the
        // call does nothing if the directory exists.
        Directory.CreateDirectory(_archiveRootPath);

        var filePath = BuildArchiveFilePath(document);
        var temporaryPath = filePath + ".tmp";

        try
        {
            await using (var stream = File.Create(temporaryPath))
            {
                // Cancellation during serialization lands in the catch below, which deletes the
                // partial temporary file.
                await JsonSerializer.SerializeAsync(stream, document, _serializerOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // File.Move without overwrite throws if the target exists, so a second save with the
            // same timestamp, machine and ID fails and its temporary file is deleted.
            File.Move(temporaryPath, filePath);
            // SavedAtUtc is the document's ArchivedAtUtc, not the moment the file was written.
            return new DiagnosticReportArchiveSaveResult
            {
                ArchiveId = document.ArchiveId,
                FilePath = filePath,
                SavedAtUtc = document.ArchivedAtUtc
            };
        }
        catch
        {
            TryDeleteTemporaryFile(temporaryPath);
            throw;
        }
    }

    private string BuildArchiveFilePath(Contracts.DiagnosticReportArchiveDocument document)
    {
        var safeMachine = SanitizeFileNameSegment(document.Context.MachineName, "machine");
        var safeArchiveId = SanitizeFileNameSegment(document.ArchiveId, "archive");
        // Literal T and Z around a zero-padded, millisecond-precision UTC stamp make the file
        // names sort chronologically.
        var timestamp = document.ArchivedAtUtc.UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'");
        var fileName = $"{timestamp}-{safeMachine}-{safeArchiveId}.json";

        return Path.Combine(_archiveRootPath, fileName);
    }

    private static string SanitizeFileNameSegment(string value, string fallback)
    {
        // Example: " my/box " is trimmed to "my/box", and the invalid '/' becomes '_', giving
        // "my_box"; a blank value uses the fallback instead.
        var candidate = new string((string.IsNullOrWhiteSpace(value) ? fallback : value.Trim())
            .Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)
            .ToArray());

        // Spaces left after trimming become hyphens, so "lab pc" turns into "lab-pc".
        candidate = candidate.Replace(' ', '-');
        return string.IsNullOrWhiteSpace(candidate) ? fallback : candidate;
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        // Web defaults write camelCase property names, and the converter below writes enums as
        // their names rather than numbers.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true
        };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    private static void TryDeleteTemporaryFile(string path)
    {
        try
        {
            // The existence check covers failures that happen before File.Create made the file;
            // any delete error is swallowed so that the original exception is the one rethrown.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }
}

public sealed class DiagnosticReportArchiveSaveResult
{
    public string ArchiveId { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    /// <summary>
    /// UtcNow applies only when an initializer omits the value; SaveAsync always sets it.
    /// </summary>
    public DateTimeOffset SavedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
