using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Reads the local Security Account Manager through the NetApi calls: the normal user accounts
/// (NetUserEnum, with NetUserGetInfo level 24 for the SID and the Microsoft Account link), the
/// members of the built-in Administrators group, and the SIDs that have a profile (ProfileList).
/// A failing call throws; the collector turns that into a failed scan.
/// </summary>
public sealed class NetApiLocalAccountProbe : ILocalAccountProbe
{
    private const uint FilterNormalAccount = 0x0002;
    private const uint AccountDisabledFlag = 0x0002;
    private const uint MaxPreferredLength = uint.MaxValue;
    private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    public LocalAccountProbeSnapshot Capture()
    {
        using var profiles = Registry.LocalMachine.OpenSubKey(ProfileListKey);
        return new LocalAccountProbeSnapshot
        {
            Accounts = ReadAccounts(),
            AdministratorSids = ReadAdministratorSids(),
            ProfileSids = profiles?.GetSubKeyNames() ?? []
        };
    }

    private static List<LocalAccountProbeRow> ReadAccounts()
    {
        Check(NetUserEnum(null, 20, FilterNormalAccount, out var buffer, MaxPreferredLength, out var read, out _, IntPtr.Zero), "NetUserEnum");
        try
        {
            var rows = new List<LocalAccountProbeRow>();
            for (var index = 0; index < read; index++)
            {
                var user = Marshal.PtrToStructure<UserInfo20>(buffer + index * Marshal.SizeOf<UserInfo20>());
                string? sid = null;
                var hasInternetIdentity = false;
                string? providerName = null;
                if (NetUserGetInfo(null, user.Name, 24, out var detailBuffer) == 0)
                {
                    try
                    {
                        var detail = Marshal.PtrToStructure<UserInfo24>(detailBuffer);
                        sid = new SecurityIdentifier(detail.UserSid).Value;
                        hasInternetIdentity = detail.InternetIdentity;
                        providerName = detail.InternetProviderName;
                    }
                    finally
                    {
                        NetApiBufferFree(detailBuffer);
                    }
                }

                rows.Add(new LocalAccountProbeRow
                {
                    Sid = sid ?? new NTAccount(user.Name).Translate(typeof(SecurityIdentifier)).Value,
                    SamName = user.Name,
                    Rid = user.UserId,
                    Disabled = (user.Flags & AccountDisabledFlag) != 0,
                    HasInternetIdentity = hasInternetIdentity,
                    InternetProviderName = providerName
                });
            }

            return rows;
        }
        finally
        {
            NetApiBufferFree(buffer);
        }
    }

    private static List<string> ReadAdministratorSids()
    {
        // The group's name is localized, so it is looked up from its well-known SID.
        var group = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value;
        Check(NetLocalGroupGetMembers(null, group[(group.IndexOf('\\') + 1)..], 0, out var buffer, MaxPreferredLength, out var read, out _, IntPtr.Zero), "NetLocalGroupGetMembers");
        try
        {
            return Enumerable.Range(0, read)
                .Select(index => new SecurityIdentifier(Marshal.ReadIntPtr(buffer, index * IntPtr.Size)).Value)
                .ToList();
        }
        finally
        {
            NetApiBufferFree(buffer);
        }
    }

    private static void Check(int status, string call)
    {
        if (status != 0)
        {
            throw new Win32Exception(status, $"{call} failed with status {status}.");
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(string? server, int level, uint filter, out IntPtr buffer, uint preferredMaxLength, out int entriesRead, out int totalEntries, IntPtr resumeHandle);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(string? server, string userName, int level, out IntPtr buffer);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(string? server, string groupName, int level, out IntPtr buffer, uint preferredMaxLength, out int entriesRead, out int totalEntries, IntPtr resumeHandle);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>USER_INFO_20.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo20
    {
        public string Name;
        public string? FullName;
        public string? Comment;
        public uint Flags;
        public uint UserId;
    }

    /// <summary>USER_INFO_24.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo24
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool InternetIdentity;
        public uint Flags;
        public string? InternetProviderName;
        public string? InternetPrincipalName;
        public IntPtr UserSid;
    }
}
