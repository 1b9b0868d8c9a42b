/*
 * States of one uninstall step: pending, running, succeeded, or failed.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace SolleTor.Keeper.Windows;

public enum SolleTorKeeperUninstallStepState
{
    Pending,
    Running,
    Succeeded,
    Failed,
}
