/*
 * String names for the outcome of applying a remote policy command: applied, failed, ignored or
 * rejected.
 */
using System.Text.Json;
using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

internal static class RemoteCommandPolicyApplicatorResultNames
{
    public const string Applied = "applied";
    public const string Failed = "failed";
    public const string Ignored = "ignored";
    public const string Rejected = "rejected";
}
