using System;
using C1.Util.Licensing;

namespace C1.Silverlight.XapOptimizer.Licensing
{
    /// <summary>
    /// Raised when the optimizer is used without a licence or an evaluation day left.
    /// </summary>
    public class XapOptimizerMissingLicenseException : Exception
    {
        public XapOptimizerMissingLicenseException()
            : base("XapOptimizer is not licensed and its evaluation period has expired.")
        {
        }
    }

    /// <summary>
    /// Asks the licensing service for the state of the XapOptimizer licence.
    /// </summary>
    public static class XapOptimizerLicensing
    {
        private const string Product = "XapOptimizer";

        internal static LicenseInfo GetLicense()
        {
            var license = LicenseService.GetLicense(Product);
            if (license != null)
            {
                return new LicenseInfo { LicenseStatus = LicenseStatus.Valid, License = license };
            }
            int daysLeft = LicenseService.GetEvaluationDaysLeft(Product);
            return new LicenseInfo
            {
                LicenseStatus = daysLeft > 0 ? LicenseStatus.Unlicensed : LicenseStatus.Expired,
                EvaluationDaysLeft = daysLeft
            };
        }

        /// <summary>
        /// Throws <see cref="XapOptimizerMissingLicenseException"/> unless the product is licensed or
        /// still in its evaluation period.
        /// </summary>
        public static void CheckLicense()
        {
            var lic = GetLicense();
            if (lic.LicenseStatus != LicenseStatus.Valid && lic.EvaluationDaysLeft <= 0)
            {
                throw new XapOptimizerMissingLicenseException();
            }
        }

        /// <summary>
        /// Returns true while the evaluation runs; daysLeft counts the days after tomorrow.
        /// </summary>
        public static bool NeedToNag(out int daysLeft)
        {
            var lic = GetLicense();
            daysLeft = lic.EvaluationDaysLeft - 1;
            return lic.LicenseStatus != LicenseStatus.Valid && lic.EvaluationDaysLeft > 0;
        }

        /// <summary>
        /// Activates the product through the licensing service.
        /// </summary>
        public static void Activate()
        {
            LicenseService.Activate(Product);
        }
    }
}
