namespace SolleTor.Keeper.EM.Core;

/// <summary>
/// Список заблокированных приложений разворачивается автоматически только тогда,
/// когда в нём стало больше элементов, чем было раньше.
/// </summary>
public static class BlockedSectionExpansion {
    /// <summary>
    /// Equal or fewer items never expands, so removals and unchanged refreshes leave the section as
    /// the user set it.
    /// </summary>
    public static bool ShouldAutoExpand(int previousBlockedCount, int blockedCount) {
        return blockedCount > previousBlockedCount;
    }
}
