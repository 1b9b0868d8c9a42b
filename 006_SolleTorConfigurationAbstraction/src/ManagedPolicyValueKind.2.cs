namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// Registry value type used when writing a policy entry; Value holds its text form.
/// </summary>
public enum ManagedPolicyValueKind
{
    String,
    MultiString,
    DWord,
}

