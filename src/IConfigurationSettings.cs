namespace PelriVik
{
    /// <summary>
    /// Indicates where to configure https.
    /// </summary>
    public enum HttpsCerificateLocation
    {
        /// <summary>
        /// Configures the value of the order physical file path and password.
        /// </summary>
        PhysicalFilePath,
        /// <summary>
        /// Configures the value or the certificate from store thumb print.
        /// </summary>
        CertificateStore
    }
    /// <summary>
    /// Chooses how the installer logs in to SQL Server.
    /// </summary>
    public enum MSSQLAuthentication
    {
        /// <summary>
        /// Windows Authentication (Specified as "integrated security=SSPI" in connection string)
        /// </summary>
        WindowsIntegratedSecurity,
        /// <summary>
        /// SQL Server Authentication (Sepcified as "uid=myuser;pwd=mypass")
        /// </summary>
        SQLServerSecurity
    }
    /// <summary>
    /// Connection string is either built from basic fields or supplied in full as custom text.
    /// </summary>
    public enum MSSQLConnectionType
    {
        Basic,
        Custom
    }
}
