/*
 * Two protection levels; Standard is the default zero value.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SolleTor.Keeper.Windows;

public enum KeeperProtectionLevel
{
    Standard,
    Maximum
}
