/*
 * License check outcomes, each with an explicit number so a stored integer keeps its meaning.
 */
namespace MelveVo.Plugin.Misc.EConomicIntegration
{
    public enum LicenseStatus
    {
        Unregistered = 0,
        Registered = 1,
        Expired = 3,
        BadProof = 4,
        BadSerialNumber = 5,
        Development = 6,
        ContactToSupport = 7,
        TrialExpired = 8
    }
}
