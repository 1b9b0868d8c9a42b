using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Core;

public interface IDiagnosticAnalyzer
{
    DiagnosticReport Analyze(MachineSnapshot snapshot, DiagnosticOptions? options = null);
}
