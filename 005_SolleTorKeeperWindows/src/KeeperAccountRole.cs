/*
 * Lists three account roles, ignored, watched child or protected parent; Ignored is the default
 * value.
 */
using SolleTor.Monitor.Abstractions;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

public enum KeeperAccountRole
{
    Ignored,
    WatchedChild,
    ProtectedParent
}
