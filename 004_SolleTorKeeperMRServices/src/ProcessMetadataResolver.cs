namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Gathers what is known about one process: owner, image path, start time, package identity and
/// signer. A fact that cannot be read stays null; nothing here throws for a process that is gone.
/// </summary>
public sealed class ProcessMetadataResolver
{
    private readonly IProcessInspector _processInspector;
    private readonly IProcessPackageIdentityResolver _packageIdentityResolver;
    private readonly ISignerInspector _signerInspector;

    public ProcessMetadataResolver(
        IProcessInspector processInspector,
        IProcessPackageIdentityResolver packageIdentityResolver,
        ISignerInspector signerInspector)
    {
        _processInspector = processInspector;
        _packageIdentityResolver = packageIdentityResolver;
        _signerInspector = signerInspector;
    }

    public ProcessMetadata Resolve(int processId, string processName)
    {
        var ownerSid = _processInspector.TryGetOwnerSid(processId, out var sid) ? sid : null;
        var executablePath = _processInspector.TryGetExecutablePath(processId, out var path) && !string.IsNullOrWhiteSpace(path)
            ? path
            : null;
        DateTimeOffset? creationUtc = _processInspector.TryGetCreationUtc(processId, out var created) ? created : null;

        ProcessPackageIdentity? package;
        try
        {
            package = _packageIdentityResolver.Resolve(processId);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or UnauthorizedAccessException)
        {
            package = null;
        }

        // The stop trace carries no name, so the image file name stands in for it.
        var name = string.IsNullOrWhiteSpace(processName) && executablePath is not null
            ? Path.GetFileName(executablePath)
            : processName;
        return new ProcessMetadata(
            processId,
            name ?? string.Empty,
            ownerSid,
            executablePath,
            creationUtc,
            package?.PackageName,
            package?.DesktopId,
            executablePath is null ? null : _signerInspector.TryGetSignerName(executablePath));
    }
}

public sealed record ProcessMetadata(
    int ProcessId,
    string ProcessName,
    string? OwnerSid,
    string? ExecutablePath,
    DateTimeOffset? CreationUtc,
    string? PackageName,
    string? DesktopId,
    string? SignerName);

/// <summary>
/// The packaged-app identity of a process; both parts are null for an unpackaged program.
/// </summary>
public sealed record ProcessPackageIdentity(string? PackageName, string? DesktopId);
