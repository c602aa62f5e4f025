// Stands in for the MeldeRix engine's licence query (assembly mwUtil), as Main.CheckLicenses calls it.
// No licence can be granted here: every query answers "not licensed", so the licence check stays closed.
namespace mwUtil
{
    public enum LicenseType { CNCSim }

    public class LicenseInfoGetter
    {
        public bool IsLicensed(LicenseType licenseType)
        {
            return false;
        }
    }
}
