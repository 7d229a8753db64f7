namespace C1.Util.Licensing
{
    #region Enumerations
    /// <summary>
    /// Gets the current status of the license.
    /// </summary>
    enum LicenseStatus
    {
        Valid,
        Expired,
        Unlicensed,
    }
    #endregion
}
