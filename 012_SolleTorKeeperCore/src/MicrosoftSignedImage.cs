/*
 * Decides whether a file on disk is a genuine signed image. The file must exist and carry an
 * embedded signing certificate whose subject names the organization constant. A caller-supplied
 * trust check must also return 0, and the file's original name must match its actual name.
 * Verdicts are cached per file state.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SolleTor.Keeper.Core;

public static class MicrosoftSignedImage
{
    public const string MicrosoftOrganization = "Microsoft Corporation";
    private const string OrganizationOid = "2.5.4.10";

    /// <summary>
    /// Keyed by full path, length and last-write ticks, with the path compared case-insensitively.
    /// A file that is edited or replaced therefore gets a new key, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Verdicts = new(StringComparer.OrdinalIgnoreCase);

    [SupportedOSPlatform("windows")]
    public static bool IsGenuine(string path, Func<string, int> verifyTrust)
    {
        FileInfo file;
        try
        {
            file = new FileInfo(path);
            if (!file.Exists)
            {
                return false;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }

        var key = string.Join("|", file.FullName, file.Length, file.LastWriteTimeUtc.Ticks);
        if (Verdicts.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // verifyTrust runs only on a cache miss, and only when a certificate could be taken from
        // the file.
        var verdict = Inspect(file.FullName, verifyTrust);
        Verdicts[key] = verdict;
        return verdict;
    }

    public static bool Matches(
        string fileName,
        int trustStatus,
        X500DistinguishedName? signer,
        string? originalFilename)
    {
        // All four checks must hold. For example, a.dll whose version resource says " A.DLL "
        // passes the name check after trimming and the case-insensitive compare, while a blank
        // original name fails.
        return trustStatus == 0
            && HasMicrosoftOrganization(signer)
            && !string.IsNullOrWhiteSpace(originalFilename)
            && string.Equals(Path.GetFileName(originalFilename.Trim()), fileName, StringComparison.OrdinalIgnoreCase);
    }

    [SupportedOSPlatform("windows")]
    private static bool Inspect(string path, Func<string, int> verifyTrust)
    {
        var originalFilename = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).OriginalFilename;
        X509Certificate2 certificate;
        try
        {
            // CreateFromSignedFile throws CryptographicException for a file with no embedded
            // signature, which counts as not genuine here.
            certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        }
        catch (CryptographicException)
        {
            return false;
        }

        using (certificate)
        {
            return Matches(Path.GetFileName(path), verifyTrust(path), certificate.SubjectName, originalFilename);
        }
    }

    private static bool HasMicrosoftOrganization(X500DistinguishedName? signer)
    {
        // The organization must match exactly, including case. Multi-valued RDNs are skipped, and
        // the enumeration order does not change the result of Any.
        return signer is not null && signer
            .EnumerateRelativeDistinguishedNames(reversed: true)
            .Any(rdn => !rdn.HasMultipleElements
                && rdn.GetSingleElementType().Value == OrganizationOid
                && string.Equals(rdn.GetSingleElementValue(), MicrosoftOrganization, StringComparison.Ordinal));
    }
}
