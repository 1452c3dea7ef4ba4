/*
 * Lists the license states, each pinned to an explicit integer value.
 */
namespace Galtazo.Tool.Utils
{
    public enum LicenseStatus
    {
        Licensed = 0,
        TrialActive = 1,
        Expired = 2,
        Invalid = 3,
        NoLicense = 4,
        HardwareChanged = 5,
        Error = 6
    }
}
