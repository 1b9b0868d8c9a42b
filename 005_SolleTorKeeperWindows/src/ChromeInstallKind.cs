/*
 * Classifies a browser install as absent, per-user only, or system-wide.
 */
using System.Runtime.Versioning;

namespace SolleTor.Keeper.Windows;

public enum ChromeInstallKind
{
    NotInstalled,
    PerUserOnly,
    SystemWide,
}
