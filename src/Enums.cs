namespace PelriVik
{
    /// <summary>
    /// The database server the platform is installed against.
    /// </summary>
    public enum DataBaseType
    {
        MSSQL,
        AZURE,
        POSTGRES
    }

    /// <summary>
    /// Install is a plain first install, InstallCustom the wizard's first install with its
    /// options, and ReInstall an update of the server already installed on this machine.
    /// </summary>
    public enum InstallType
    {
        Install,
        InstallCustom,
        ReInstall
    }

    /// <summary>
    /// Where the server package is taken from: Staged is the folder the installer runs from.
    /// </summary>
    public enum AlternateSource
    {
        Staged,
        Directory,
        URL
    }

    public enum HostingOptions
    {
        SelfHosting,
        IISHosting
    }

    public enum ServerType
    {
        Standard,
        Development,
        Repository,
        Tenant,
        Hosted
    }

    public enum InstallStatusEnum
    {
        None,
        Running,
        Success,
        Error,
        Canceled
    }

    /// <summary>
    /// State of a CheckTask: Waiting until it is started, Running while DoCheck runs, then its
    /// result.
    /// </summary>
    public enum TaskStatus
    {
        None,
        Waiting,
        Running,
        Success,
        Failed,
        Warning
    }
}
