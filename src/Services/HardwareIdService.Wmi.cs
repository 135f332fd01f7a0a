/*
 * Reads the CPU ID and the motherboard serial number through WMI queries. Both go through
 * ReadFirstWmiValue, which takes the first result whose property is not blank and returns it
 * trimmed.
 */
using System.Management;

namespace MyMailFinder.Services;

/// <summary>
/// The WMI-based parts of the hardware fingerprint. Each returns "" on any failure.
/// </summary>
public static partial class HardwareIdService
{
    private static string GetCpuId() => ReadFirstWmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

    private static string GetMotherboardSerial() => ReadFirstWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

    private static string ReadFirstWmiValue(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            // Results whose property is null, empty or whitespace are skipped, so a later result
            // can still supply the value; if none has one, the method falls through to "".
            foreach (var obj in searcher.Get())
            {
                var value = obj[property]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }
        catch { }
        return "";
    }
}
