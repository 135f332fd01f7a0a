/*
 * Derives a machine fingerprint for license binding. The CPU, motherboard and MAC strings are
 * joined with '|', hashed with SHA-256, and returned as 64 lowercase hex characters. Blank parts
 * are skipped, and if every part is blank the machine name is hashed instead. The result is cached
 * in a static field for the life of the process, so later hardware changes are not seen until
 * restart.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace MyMailFinder.Services;

/// <summary>
/// Generates a stable, unique hardware fingerprint for License Binding.
/// Combines: CPU + MotherboardSerial + first active MAC address.
/// </summary>
public static partial class HardwareIdService
{
    private static string? _cachedId;

    public static string GetHardwareId()
    {
        if (_cachedId != null) return _cachedId;

        var parts = new List<string>
        {
            GetCpuId(),
            GetMotherboardSerial(),
            GetFirstMacAddress()
        };

        var combined = string.Join("|", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        if (string.IsNullOrWhiteSpace(combined))
            combined = Environment.MachineName;

        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
        _cachedId = Convert.ToHexString(hash).ToLower();

        return _cachedId;
    }

    private static string GetFirstMacAddress()
    {
        try
        {
            // Interfaces are taken in the order the system reports them. The first one that is up,
            // is not loopback or tunnel, and has a non-empty, non-zero address wins. Any exception
            // yields an empty string.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                           && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                           && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault(mac => !string.IsNullOrWhiteSpace(mac) && mac != "000000000000") ?? "";
        }
        catch { }
        return "";
    }
}
