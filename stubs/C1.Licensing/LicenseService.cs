// Stand-in for the maker's licence key check and activation service. It always refuses: no key is
// valid, no evaluation days are left, and activation fails with a message.
using System;

namespace C1.Util.Licensing
{
    /// <summary>
    /// A licence as the licensing service records it.
    /// </summary>
    public class License
    {
        public string UserName { get; set; }
        public string Key { get; set; }
        public string CompanyName { get; set; }
    }

    public static class LicenseService
    {
        /// <summary>Returns the valid licence installed for the product; there is none.</summary>
        public static License GetLicense(string product)
        {
            return null;
        }

        /// <summary>Returns the days left of the product's evaluation; none are left.</summary>
        public static int GetEvaluationDaysLeft(string product)
        {
            return 0;
        }

        /// <summary>Activates the product; activation always fails.</summary>
        public static void Activate(string product)
        {
            throw new InvalidOperationException("Activation failed: the licensing service refused the request for " + product + ".");
        }
    }
}
