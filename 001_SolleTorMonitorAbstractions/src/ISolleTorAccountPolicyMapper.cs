/*
 * Maps an account snapshot and the watched children either to a policy document of generic type,
 * shaped by a template, or to an enrollment projection, which takes no template.
 */
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Monitor.Abstractions;

public interface ISolleTorAccountPolicyMapper<TPolicyDocument>
{
    TPolicyDocument BuildPolicyDocument(WindowsAccountSnapshot accounts, IReadOnlyList<SolleTorHarnessChild> watchedChildren, SolleTorHarnessPolicyTemplate template);

    SolleTorEnrollmentAccountProjection BuildEnrollmentProjection(WindowsAccountSnapshot accounts, IReadOnlyList<SolleTorHarnessChild> watchedChildren);
}
