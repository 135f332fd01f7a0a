/*
 * Licence states; Unknown has the value zero, so it is the default value of this enum.
 */
namespace MyMailFinder.Services;

public enum LicenseMode
{
    Unknown,
    Trial,
    Expired,
    Licensed,
    Invalid,
}
