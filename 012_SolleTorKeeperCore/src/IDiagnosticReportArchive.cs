using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Core;

public interface IDiagnosticReportArchive
{
    Task<DiagnosticReportArchiveSaveResult> SaveAsync(
        DiagnosticReportArchiveDocument document,
        CancellationToken cancellationToken = default);
}
