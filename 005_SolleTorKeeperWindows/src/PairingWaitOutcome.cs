/*
 * Result of waiting on pairing: approved, rejected, not found, still waiting.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace SolleTor.Keeper.Windows;

public enum PairingWaitOutcome
{
    Approved,
    Rejected,
    NotFound,
    StillWaiting,
}
