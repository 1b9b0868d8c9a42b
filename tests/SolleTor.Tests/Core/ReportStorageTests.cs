using System.Text.Json;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;

namespace SolleTor.Tests.Core;

public sealed class ReportStorageTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "solletor-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    private static DiagnosticReportArchiveDocument Document() => new()
    {
        ArchiveId = "abc",
        ArchivedAtUtc = new DateTimeOffset(2024, 3, 5, 14, 1, 2, 123, TimeSpan.Zero),
        Context = new DiagnosticReportArchiveContext { MachineName = "my pc" },
        RepairHistory = [new RepairExecutionResult { ActionKey = "sfc-scan", Succeeded = true }]
    };

    [Fact]
    public async Task ArchiveWritesOneReportFileUnderTheFolder()
    {
        IDiagnosticReportArchive archive = new FileSystemDiagnosticReportArchive(_root);

        var saved = await archive.SaveAsync(Document());

        var file = Assert.Single(Directory.GetFiles(_root));
        Assert.Equal(saved.FilePath, file);
        Assert.Equal("20240305T140102123Z-my-pc-abc.json", Path.GetFileName(file));
        using var json = JsonDocument.Parse(File.ReadAllText(file));
        Assert.Equal("sfc-scan", json.RootElement.GetProperty("repairHistory")[0].GetProperty("actionKey").GetString());
    }

    [Fact]
    public async Task ArchiveRefusesToOverwriteAndLeavesNoTemporaryFile()
    {
        var archive = new FileSystemDiagnosticReportArchive(_root);
        await archive.SaveAsync(Document());

        await Assert.ThrowsAsync<IOException>(() => archive.SaveAsync(Document()));

        Assert.Single(Directory.GetFiles(_root));
    }

    [Fact]
    public void TransactionLogAppendsJsonLines()
    {
        var day = new DateTimeOffset(2024, 3, 5, 23, 30, 0, TimeSpan.FromHours(-2));
        var log = new JsonlTransactionLog("keeper", [_root], createMissingDirectories: true, () => day);

        log.Write("first", "remote");
        var path = log.Write("second", "remote", new Dictionary<string, object?> { ["status"] = 503 });

        // 23:30 at UTC-2 is already the next day in UTC.
        Assert.Equal(Path.Combine(_root, "keeper-20240306.jsonl"), path);
        var lines = File.ReadAllLines(path!);
        Assert.Equal(2, lines.Length);
        using var second = JsonDocument.Parse(lines[1]);
        Assert.Equal("second", second.RootElement.GetProperty("event").GetString());
        Assert.Equal(503, second.RootElement.GetProperty("payload").GetProperty("status").GetInt32());
    }

    [Fact]
    public void TransactionLogFallsBackToTheNextDirectory()
    {
        var missing = Path.Combine(_root, "missing");
        Directory.CreateDirectory(_root);
        var log = new JsonlTransactionLog("keeper", [missing, _root], createMissingDirectories: false);

        var path = log.Write("event", "kind");

        Assert.Equal(_root, Path.GetDirectoryName(path));
        Assert.False(Directory.Exists(missing));
    }
}
