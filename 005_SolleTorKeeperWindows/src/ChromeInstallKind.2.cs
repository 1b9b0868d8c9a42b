namespace SolleTor.Keeper.Windows;

/// <summary>Where (if anywhere) Google Chrome is installed on the machine.</summary>
public enum ChromeInstallKind
{
    /// <summary>Chrome was not found.</summary>
    NotInstalled,

    /// <summary>Chrome exists only under user profiles.</summary>
    PerUserOnly,

    /// <summary>Chrome exists machine-wide (Program Files).</summary>
    SystemWide,
}
