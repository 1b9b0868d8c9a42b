namespace SolleTor.Keeper.Windows;

/// <summary>Normalized account session event kind.</summary>
public enum AccountSessionEventKind
{
    /// <summary>
    /// Normalized login event; the kind is the same whatever its source.
    /// </summary>
    Login,
    /// <summary>
    /// Normalized logout event; it pairs with Login for one account session.
    /// </summary>
    Logout,
}
