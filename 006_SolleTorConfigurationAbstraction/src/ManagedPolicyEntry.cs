namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// One Windows policy registry value.
/// </summary>
public sealed record ManagedPolicyEntry(
    string KeyPath,
    string ValueName,
    string Value,
    ManagedPolicyValueKind Kind,
    string Purpose);
