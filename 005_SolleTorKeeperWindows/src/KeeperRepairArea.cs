/*
 * Lists the seven areas a repair can target, from accounts to security review.
 */
using System.Runtime.Versioning;

#pragma warning disable CA1416 // Windows-only keeper package payload

namespace SolleTor.Keeper.Windows;

public enum KeeperRepairArea
{
    Accounts,
    ProductService,
    ProtectionService,
    WindowsRecords,
    KeeperService,
    BaselineRecords,
    SecurityReview
}
