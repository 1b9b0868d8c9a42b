using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
// CA1416: Windows-only app — enforcement code is not formal `[supported]` TFM.
#pragma warning disable CA1416

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Which screen or step setup starts at, based on elevation, admin sign-in and any parent handoff.
/// </summary>
public enum KeeperSetupStartupRoute
{
    NeedElevation,
    NeedAdminSignIn,
    WaitingForParent,
    ResumeAsParent,
    Wizard,
    Home,
}
