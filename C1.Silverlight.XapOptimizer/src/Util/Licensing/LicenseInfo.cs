namespace C1.Util.Licensing
{
    /// <summary>
    /// The licence state of the product.
    /// </summary>
    internal class LicenseInfo
    {
        public LicenseStatus LicenseStatus { get; set; }

        public int EvaluationDaysLeft { get; set; }

        /// <summary>
        /// The licence, or null when the product is not licensed.
        /// </summary>
        public License License { get; set; }
    }
}
