// Stand-in for the licence server and its client library (not on these machines). It always
// refuses: HasLicense finds no licence for any product, so the collaboration limit stays at its
// default. No key, setting or date passes it.
using LorvatorLicensing.DTO;

namespace LorvatorLicensing
{
    public class LicenseManager
    {
    }
}

namespace LorvatorLicensing.DTO
{
    public enum Product
    {
        ActionPointServer5,
        ActionPointServer40,
        ActionPointServer100,
        ActionPointServer250,
        ActionPointServer500,
        ActionPointServer1000,
    }

    public class License
    {
    }
}

namespace LorvatorLicensing.Extensions
{
    public static class LicenseManager
    {
        /// <summary>
        /// The licence server refuses every product: null.
        /// </summary>
        public static License HasLicense(this LorvatorLicensing.LicenseManager manager, Product product)
        {
            return null;
        }
    }
}

namespace Lorvator.Activation
{
    public static class ActivationManager
    {
        private static readonly LorvatorLicensing.LicenseManager licenseManager = new LorvatorLicensing.LicenseManager();

        public static LorvatorLicensing.LicenseManager LicenseManager
        {
            get { return licenseManager; }
        }
    }
}
