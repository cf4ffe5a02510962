/*
 * Holds every choice the wizard pages make, as bindable properties whose setters all go through
 * Set and raise PropertyChanged, and turns those choices into an installed server. One shared
 * XmlSerializer writes the setup as plain XML, or as encrypted text inside an InstallerSetup
 * document, leaving out the XmlIgnore runtime state. ReadInstalledApplicationInfo reads the
 * registry install record and then the installed Settings.xml. It passes that file to each
 * ISettingReader step. Install stops any running server, installs the package, lets each
 * ISettingWriter step fill Settings.xml, and then hosts the server in IIS or as a Windows service.
 * It records all of this in the registry values that UnInstall later reads back. WizardSteps must
 * be set before reading or installing, or no step gets to read or write settings.
 */
using PelriVik.Utilities;
using PelriVik.WizUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using TorvoTro.Utilities;

namespace PelriVik
{
    /// <summary>
    /// The choices made on the wizard's pages, and the install and uninstall that carry them out.
    /// Pages bind to its properties; the plain and encrypted setup files are its XML form, without
    /// the runtime state marked XmlIgnore.
    /// </summary>
    public class WizardSetup : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// The file name looked for in whichever source is chosen. It is also the name of the copy
        /// kept in DestinationPath, whose path is recorded as InstallerPackage for UnInstall.
        /// </summary>
        public const string PACKAGE_FILE_NAME = "TorvoTro.msi";
        /// <summary>
        /// Subfolder of DestinationPath that receives the package's files and Settings.xml, and
        /// whose full path is recorded as DecisionsServerPath.
        /// </summary>
        public const string SERVER_FOLDER_NAME = "DecisionsServer";
        /// <summary>
        /// Used both as the Windows service name and, with ".exe" appended, as the executable
        /// HostAsService registers. ReadInstalledApplicationInfo also looks for it to detect an
        /// install that has no registry record.
        /// </summary>
        public const string SERVICE_NAME = "DecisionsServer";
        public const string SERVICE_DISPLAY_NAME = "Decisions Server";
        /// <summary>
        /// This class only stops the watcher service, in StopServer, and never registers or deletes
        /// it.
        /// </summary>
        public const string WATCHER_SERVICE_NAME = "DecisionsServerWatcher";
        public const string WATCHER_SERVICE_DISPLAY_NAME = "Decisions Server Watcher";
        /// <summary>
        /// Filled into TxtApplicationPool by HostInIIS when no pool was chosen, so this name is
        /// what gets recorded.
        /// </summary>
        public const string DEFAULT_APPLICATION_POOL = "Decisions";
        /// <summary>
        /// Both reported as the last message of UnInstall and stored in InstallMessage, so callers
        /// can compare either against this constant.
        /// </summary>
        public const string UNINSTALL_COMPLETED_MESSAGE = "Uninstall Completed";

        /// <summary>
        /// Raised by Set on every assignment, including those made by the XmlSerializer while
        /// loading a setup file.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does not call Initialize, so a setup loaded from a file has only the values the file
        /// holds, on top of the default values of the fields.
        /// </summary>
        public WizardSetup()
        {
            // SourcePath is XmlIgnore, so even a setup loaded from another machine's file points
            // at the folder this installer runs from.
            SourcePath = ApplicationExecutablePath;
            // The property has no setter, so this is the only collection; Initialize clears it
            // rather than replacing it, which keeps existing bindings attached.
            InstallationMessages = new ObservableCollection<string>();
            // Starting with empty lists lets Install concatenate Modules and LicensedModules
            // without a null check on a fresh setup.
            Modules = new List<string>();
            LicensedModules = new List<string>();
        }

        #region Static paths

        /// <summary>
        /// The folder the installer runs from; its logs and staged files are there.
        /// </summary>
        public static string ApplicationExecutablePath => AppContext.BaseDirectory;

        /// <summary>
        /// The installed server's folder, from the install record; null when nothing is installed.
        /// </summary>
        public static string GetDecisionsServerPath()
        {
            // An absent or empty value means no server folder is recorded.
            string path = RegistryHelper.GetValueFromDecisionsRegistry("DecisionsServerPath");
            // Empty is turned into null so callers can apply ?? directly, as ReadInstalledSettings
            // does.
            return string.IsNullOrEmpty(path) ? null : path;
        }

        /// <summary>
        /// The binaries live in the server folder itself, so this gives the same value as
        /// GetDecisionsServerPath, including null.
        /// </summary>
        public static string GetDecisionsServerBinariesPath()
        {
            return GetDecisionsServerPath();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Assigns without comparing to the old value, so every assignment notifies, even one that
        /// changes nothing. The property name comes from CallerMemberName, so each setter passes no
        /// name.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private InstallType installType;
        /// <summary>
        /// ReInstall makes Install stop the server first, even when no install record exists.
        /// </summary>
        public InstallType InstallType { get => installType; set => Set(ref installType, value); }

        private ServerType serverType;
        public ServerType ServerType { get => serverType; set => Set(ref serverType, value); }

        private HostingOptions hostingType;
        /// <summary>
        /// Chooses HostInIIS or HostAsService in Install and is recorded as text. UnInstall prefers
        /// that recorded value over this property.
        /// </summary>
        public HostingOptions HostingType { get => hostingType; set => Set(ref hostingType, value); }

        private string companyName;
        public string CompanyName { get => companyName; set => Set(ref companyName, value); }

        /// <summary>
        /// The folder the installer runs from, with its staged package; not kept in setup files,
        /// which may come from another machine.
        /// </summary>
        private string sourcePath;
        /// <summary>
        /// Kept out of setup files so a file loaded here never points at another machine's
        /// installer folder.
        /// </summary>
        [XmlIgnore]
        public string SourcePath { get => sourcePath; set => Set(ref sourcePath, value); }

        private string destinationPath;
        /// <summary>
        /// Root under which Install creates the server folder and keeps the package copy. It is
        /// also recorded and read back by ReadInstalledApplicationInfo.
        /// </summary>
        public string DestinationPath { get => destinationPath; set => Set(ref destinationPath, value); }

        private bool checkUseSettingsFile;
        public bool CheckUseSettingsFile { get => checkUseSettingsFile; set => Set(ref checkUseSettingsFile, value); }

        private bool changeSettingsOnUpdate;
        public bool ChangeSettingsOnUpdate { get => changeSettingsOnUpdate; set => Set(ref changeSettingsOnUpdate, value); }

        private bool checkAdvancedSettings;
        public bool CheckAdvancedSettings { get => checkAdvancedSettings; set => Set(ref checkAdvancedSettings, value); }

        private bool checkAlternateSource;
        public bool CheckAlternateSource { get => checkAlternateSource; set => Set(ref checkAlternateSource, value); }

        private AlternateSource alternateInstallerSource;
        /// <summary>
        /// GetInstallerPackage downloads for URL and reads TxtAlternateDirectorySource for
        /// Directory. Any other value uses SourcePath. TestURLAndResetToStagedIfNotFound may switch
        /// URL back to Staged.
        /// </summary>
        public AlternateSource AlternateInstallerSource { get => alternateInstallerSource; set => Set(ref alternateInstallerSource, value); }

        private string txtAlternateURLSource;
        /// <summary>
        /// Base address; GetInstallerPackage trims a trailing slash and appends "/" plus
        /// PACKAGE_FILE_NAME.
        /// </summary>
        public string TxtAlternateURLSource { get => txtAlternateURLSource; set => Set(ref txtAlternateURLSource, value); }

        private string txtAlternateDirectorySource;
        /// <summary>
        /// Folder expected to hold PACKAGE_FILE_NAME directly when the source is Directory.
        /// </summary>
        public string TxtAlternateDirectorySource { get => txtAlternateDirectorySource; set => Set(ref txtAlternateDirectorySource, value); }

        private bool checkChangeDefaultSysAdmin;
        public bool CheckChangeDefaultSysAdmin { get => checkChangeDefaultSysAdmin; set => Set(ref checkChangeDefaultSysAdmin, value); }

        private string txtUserName;
        public string TxtUserName { get => txtUserName; set => Set(ref txtUserName, value); }

        /// <summary>
        /// The administrator's password, held encrypted (SettingsHelper.EncryptedString).
        /// </summary>
        private string txtPassword;
        public string TxtPassword { get => txtPassword; set => Set(ref txtPassword, value); }

        private bool checkSpecifyServiceAccount;
        public bool CheckSpecifyServiceAccount { get => checkSpecifyServiceAccount; set => Set(ref checkSpecifyServiceAccount, value); }

        private bool installSHMUsingLocalSystemAccount;
        /// <summary>
        /// When true, HostAsService passes no account or password to the service registration,
        /// whatever the account fields hold.
        /// </summary>
        public bool InstallSHMUsingLocalSystemAccount { get => installSHMUsingLocalSystemAccount; set => Set(ref installSHMUsingLocalSystemAccount, value); }

        private string txtServiceAccountUsername;
        /// <summary>
        /// Only used when InstallSHMUsingLocalSystemAccount is false and this is not empty.
        /// </summary>
        public string TxtServiceAccountUsername { get => txtServiceAccountUsername; set => Set(ref txtServiceAccountUsername, value); }

        private string txtServiceAccountPassword;
        /// <summary>
        /// Passed through SettingsHelper.DecryptedString before use, so either an encrypted byte
        /// list or plain text works. Text such as "secret" is not a list of byte values and comes
        /// back unchanged.
        /// </summary>
        public string TxtServiceAccountPassword { get => txtServiceAccountPassword; set => Set(ref txtServiceAccountPassword, value); }

        private DataBaseType dataBaseType;
        /// <summary>
        /// With MSSQL or AZURE and a Basic connection, Install may create the database. POSTGRES
        /// turns off the server, database and user checks in GetFieldError.
        /// </summary>
        public DataBaseType DataBaseType { get => dataBaseType; set => Set(ref dataBaseType, value); }

        /// <summary>
        /// The database type the setup started with, before the database page changed it.
        /// </summary>
        private DataBaseType initialDataBaseType;
        /// <summary>
        /// ReadInstalledSettings copies DataBaseType into this after the setting readers run, so it
        /// reflects the installed server's database.
        /// </summary>
        public DataBaseType InitialDataBaseType { get => initialDataBaseType; set => Set(ref initialDataBaseType, value); }

        private bool isSQLServer;
        public bool IsSQLServer { get => isSQLServer; set => Set(ref isSQLServer, value); }

        private MSSQLConnectionType sqlConnectionType;
        /// <summary>
        /// Basic makes GetFieldError check the server, database and user fields, and lets Install
        /// create the database. Custom checks CustomConnectionString instead.
        /// </summary>
        public MSSQLConnectionType SQLConnectionType { get => sqlConnectionType; set => Set(ref sqlConnectionType, value); }

        private MSSQLAuthentication msSQLAuthentication;
        /// <summary>
        /// With SQLServerSecurity on a Basic connection, TxtUserID must not be blank.
        /// </summary>
        public MSSQLAuthentication MsSQLAuthentication { get => msSQLAuthentication; set => Set(ref msSQLAuthentication, value); }

        private string txtDBServer;
        public string TxtDBServer { get => txtDBServer; set => Set(ref txtDBServer, value); }

        private string txtDBDatabase;
        public string TxtDBDatabase { get => txtDBDatabase; set => Set(ref txtDBDatabase, value); }

        private string txtUserID;
        public string TxtUserID { get => txtUserID; set => Set(ref txtUserID, value); }

        private string txtDBPassword;
        public string TxtDBPassword { get => txtDBPassword; set => Set(ref txtDBPassword, value); }

        private string customConnectionString;
        /// <summary>
        /// Validated only while SQLConnectionType is Custom, for any database type.
        /// </summary>
        public string CustomConnectionString { get => customConnectionString; set => Set(ref customConnectionString, value); }

        /// <summary>
        /// PostgreSQL is always reached through the custom connection string.
        /// </summary>
        [XmlIgnore]
        public string PostgresConnectionString { get => CustomConnectionString; set => CustomConnectionString = value; }

        private bool showAdvancedSQLOptionsOnDBSetup;
        public bool ShowAdvancedSQLOptionsOnDBSetup { get => showAdvancedSQLOptionsOnDBSetup; set => Set(ref showAdvancedSQLOptionsOnDBSetup, value); }

        private bool skipDatabaseExistsChecksOnStartup;
        public bool SkipDatabaseExistsChecksOnStartup { get => skipDatabaseExistsChecksOnStartup; set => Set(ref skipDatabaseExistsChecksOnStartup, value); }

        private bool skipDatabaseConnectionTesting;
        /// <summary>
        /// Besides skipping connection tests, this skips the existence check and the database
        /// creation in Install.
        /// </summary>
        public bool SkipDatabaseConnectionTesting { get => skipDatabaseConnectionTesting; set => Set(ref skipDatabaseConnectionTesting, value); }

        private bool showEncryptionKeyPage;
        public bool ShowEncryptionKeyPage { get => showEncryptionKeyPage; set => Set(ref showEncryptionKeyPage, value); }

        private string txtExistingKeyFile;
        /// <summary>
        /// When set, Install copies this file into the server folder under the keys file name,
        /// replacing any file already there.
        /// </summary>
        public string TxtExistingKeyFile { get => txtExistingKeyFile; set => Set(ref txtExistingKeyFile, value); }

        private bool checkInstallServerOfflineMode;
        public bool CheckInstallServerOfflineMode { get => checkInstallServerOfflineMode; set => Set(ref checkInstallServerOfflineMode, value); }

        private bool allowDynamicLoadingLocals;
        public bool AllowDynamicLoadingLocals { get => allowDynamicLoadingLocals; set => Set(ref allowDynamicLoadingLocals, value); }

        private string txtBaseUrl;
        /// <summary>
        /// Source of both GetDomainNameFromBaseUrl and GetVirtualDirectoryName. The path part
        /// decides whether IIS hosts the server on the site root or in an application.
        /// </summary>
        public string TxtBaseUrl { get => txtBaseUrl; set => Set(ref txtBaseUrl, value); }

        private string txtVirtualDirectoryName;
        public string TxtVirtualDirectoryName { get => txtVirtualDirectoryName; set => Set(ref txtVirtualDirectoryName, value); }

        private bool enableHttp;
        public bool EnableHttp { get => enableHttp; set => Set(ref enableHttp, value); }

        private bool enableHttps;
        public bool EnableHttps { get => enableHttps; set => Set(ref enableHttps, value); }

        private int httpPort;
        public int HttpPort { get => httpPort; set => Set(ref httpPort, value); }

        private int httpsPort;
        public int HttpsPort { get => httpsPort; set => Set(ref httpsPort, value); }

        private bool changedHttpPort;
        public bool ChangedHttpPort { get => changedHttpPort; set => Set(ref changedHttpPort, value); }

        private bool changedHttpsPort;
        public bool ChangedHttpsPort { get => changedHttpsPort; set => Set(ref changedHttpsPort, value); }

        private string httpsCertificatePath;
        public string HttpsCertificatePath { get => httpsCertificatePath; set => Set(ref httpsCertificatePath, value); }

        private string httpsCertificatePassword;
        public string HttpsCertificatePassword { get => httpsCertificatePassword; set => Set(ref httpsCertificatePassword, value); }

        private bool enableHttpToHttpsRedirection;
        public bool EnableHttpToHttpsRedirection { get => enableHttpToHttpsRedirection; set => Set(ref enableHttpToHttpsRedirection, value); }

        private string txtSite;
        /// <summary>
        /// IIS site to host on; recorded as SiteName, which UnInstall uses instead of this
        /// property.
        /// </summary>
        public string TxtSite { get => txtSite; set => Set(ref txtSite, value); }

        private string txtApplicationPool;
        /// <summary>
        /// HostInIIS replaces an empty value with DEFAULT_APPLICATION_POOL before the pool is
        /// created and recorded.
        /// </summary>
        public string TxtApplicationPool { get => txtApplicationPool; set => Set(ref txtApplicationPool, value); }

        private string instanceName;
        public string InstanceName { get => instanceName; set => Set(ref instanceName, value); }

        private string instanceAuthenticationKey;
        public string InstanceAuthenticationKey { get => instanceAuthenticationKey; set => Set(ref instanceAuthenticationKey, value); }

        private string controlInstanceURL;
        public string ControlInstanceURL { get => controlInstanceURL; set => Set(ref controlInstanceURL, value); }

        private bool bypassEmailServer;
        /// <summary>
        /// While true, GetFieldError reports nothing for the email server address or username.
        /// </summary>
        public bool BypassEmailServer { get => bypassEmailServer; set => Set(ref bypassEmailServer, value); }

        private string txtEmailServerAddress;
        public string TxtEmailServerAddress { get => txtEmailServerAddress; set => Set(ref txtEmailServerAddress, value); }

        private bool checkEmailServerRequireAuthentication;
        public bool CheckEmailServerRequireAuthentication { get => checkEmailServerRequireAuthentication; set => Set(ref checkEmailServerRequireAuthentication, value); }

        private string txtEmailServerUsername;
        public string TxtEmailServerUsername { get => txtEmailServerUsername; set => Set(ref txtEmailServerUsername, value); }

        private string txtEmailServerPassword;
        public string TxtEmailServerPassword { get => txtEmailServerPassword; set => Set(ref txtEmailServerPassword, value); }

        private string txtSSLPort;
        /// <summary>
        /// Kept as text; Initialize sets "25".
        /// </summary>
        public string TxtSSLPort { get => txtSSLPort; set => Set(ref txtSSLPort, value); }

        private bool checkUseSSL;
        public bool CheckUseSSL { get => checkUseSSL; set => Set(ref checkUseSSL, value); }

        private bool checkUseImplicitSSL;
        public bool CheckUseImplicitSSL { get => checkUseImplicitSSL; set => Set(ref checkUseImplicitSSL, value); }

        private string txtFileStoragePath;
        /// <summary>
        /// WriteServerSettings creates this folder when it is not empty.
        /// </summary>
        public string TxtFileStoragePath { get => txtFileStoragePath; set => Set(ref txtFileStoragePath, value); }

        /// <summary>
        /// Module package names, with ".zip", chosen on the module pages.
        /// </summary>
        private List<string> modules;
        public List<string> Modules { get => modules; set => Set(ref modules, value); }

        private List<string> licensedModules;
        /// <summary>
        /// Install merges these with Modules and drops exact duplicates. For example, Modules
        /// {"a.zip","b.zip"} and LicensedModules {"b.zip"} give ["a.zip","b.zip"].
        /// </summary>
        public List<string> LicensedModules { get => licensedModules; set => Set(ref licensedModules, value); }

        #endregion

        #region Runtime state

        /// <summary>
        /// Set from whether the registry install record exists. Install sets it to true after
        /// recording and UnInstall sets it to false.
        /// </summary>
        private bool isInstalledOnLocalMachine;
        [XmlIgnore]
        public bool IsInstalledOnLocalMachine { get => isInstalledOnLocalMachine; set => Set(ref isInstalledOnLocalMachine, value); }

        /// <summary>
        /// True only when there is no install record but a service named SERVICE_NAME exists.
        /// </summary>
        private bool isOlderVersionDetected;
        [XmlIgnore]
        public bool IsOlderVersionDetected { get => isOlderVersionDetected; set => Set(ref isOlderVersionDetected, value); }

        /// <summary>
        /// Starts true. Only the indexer sets it to false, and Initialize sets it back to true.
        /// </summary>
        private bool isValid = true;
        [XmlIgnore]
        public bool IsValid { get => isValid; set => Set(ref isValid, value); }

        /// <summary>
        /// File last written or loaded, set only after the write or read succeeded.
        /// </summary>
        private string savedTo;
        [XmlIgnore]
        public string SavedTo { get => savedTo; set => Set(ref savedTo, value); }

        /// <summary>
        /// Set here only by UnInstall, to UNINSTALL_COMPLETED_MESSAGE.
        /// </summary>
        private string installMessage;
        [XmlIgnore]
        public string InstallMessage { get => installMessage; set => Set(ref installMessage, value); }

        private InstallStatusEnum installStatus;
        [XmlIgnore]
        public InstallStatusEnum InstallStatus { get => installStatus; set => Set(ref installStatus, value); }

        private float completedPercentage;
        [XmlIgnore]
        public float CompletedPercentage { get => completedPercentage; set => Set(ref completedPercentage, value); }

        private bool showDetails;
        [XmlIgnore]
        public bool ShowDetails { get => showDetails; set => Set(ref showDetails, value); }

        [XmlIgnore]
        public ObservableCollection<string> InstallationMessages { get; }

        /// <summary>
        /// The steps that read and write Settings.xml; MainWindow or WizardStepsUtility sets them.
        /// </summary>
        [XmlIgnore]
        public List<IWizardStep> WizardSteps { get; set; }

        #endregion

        #region Validation

        /// <summary>
        /// No error for the object as a whole; each field reports through the indexer.
        /// </summary>
        [XmlIgnore]
        public string Error => null;

        /// <summary>
        /// Any error found also sets IsValid to false; pages set it back to true before they
        /// revalidate.
        /// </summary>
        [XmlIgnore]
        public string this[string columnName]
        {
            get
            {
                string error = GetFieldError(columnName);
                if (error != null)
                    IsValid = false;
                return error;
            }
        }

        /// <summary>
        /// The server, database and user checks apply only to a Basic connection to a database
        /// other than POSTGRES. For example, POSTGRES with an empty TxtDBServer gives null.
        /// </summary>
        private string GetFieldError(string columnName)
        {
            bool basicSqlServer = DataBaseType != DataBaseType.POSTGRES && SQLConnectionType == MSSQLConnectionType.Basic;
            switch (columnName)
            {
                case nameof(TxtDBServer):
                    return basicSqlServer && string.IsNullOrWhiteSpace(TxtDBServer) ? "Database server is not specified" : null;
                case nameof(TxtDBDatabase):
                    // For a Basic connection the message comes from DbHelper.GetDBValidation,
                    // whatever it returns for this name.
                    return basicSqlServer ? DbHelper.GetDBValidation(TxtDBDatabase) : null;
                case nameof(TxtUserID):
                    return basicSqlServer && MsSQLAuthentication == MSSQLAuthentication.SQLServerSecurity && string.IsNullOrWhiteSpace(TxtUserID) ? "User ID is not specified" : null;
                case nameof(CustomConnectionString):
                    // Depends on the connection type alone, so the check also covers PostgreSQL,
                    // whose connection string is this same property.
                    if (SQLConnectionType != MSSQLConnectionType.Custom)
                        return null;
                    if (string.IsNullOrWhiteSpace(CustomConnectionString))
                        return "Connection string is not specified";
                    // An ArgumentException from the validation becomes the field's message instead
                    // of escaping from the binding's indexer call.
                    try
                    {
                        return DbHelper.GetConnectionStringValidation(CustomConnectionString, this);
                    }
                    catch (ArgumentException ex)
                    {
                        return ex.Message;
                    }
                case nameof(DestinationPath):
                    return string.IsNullOrWhiteSpace(DestinationPath) ? "Install folder is not specified" : null;
                case nameof(TxtEmailServerAddress):
                    // An email server address is only required when the email server is not
                    // bypassed.
                    return !BypassEmailServer && string.IsNullOrWhiteSpace(TxtEmailServerAddress) ? "Server address is not specified" : null;
                case nameof(TxtEmailServerUsername):
                    // A username is required only when authentication is also switched on.
                    return !BypassEmailServer && CheckEmailServerRequireAuthentication && string.IsNullOrWhiteSpace(TxtEmailServerUsername) ? "Username is not specified" : null;
            }
            // Any other property name has no rule and reports no error.
            return null;
        }

        #endregion

        #region Setup files

        /// <summary>
        /// Built once for the type and shared by WriteSettings, LoadFromFile, WriteInstallerSetup
        /// and ReadInstallerSetup.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(WizardSetup));

        /// <summary>
        /// Sets the defaults of a new setup; the package source comes from InstallURLHelper.
        /// </summary>
        public void Initialize()
        {
            // Overwrites every listed choice, so calling this on a loaded setup discards what the
            // file set for these properties.
            InstallType = InstallType.Install;
            ServerType = ServerType.Standard;
            HostingType = HostingOptions.IISHosting;
            CompanyName = "TorvoTro";
            // Default install root is a subfolder of the machine's Program Files folder.
            DestinationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TorvoTro");
            AlternateInstallerSource = AlternateSource.Staged;
            // A Directory source starts at the installer's own folder, so picking Directory
            // without changing the path still finds the staged package.
            TxtAlternateDirectorySource = SourcePath;
            DataBaseType = DataBaseType.MSSQL;
            // Kept equal to DataBaseType for a new setup, since nothing has been read from an
            // installed server yet.
            InitialDataBaseType = DataBaseType.MSSQL;
            IsSQLServer = true;
            SQLConnectionType = MSSQLConnectionType.Basic;
            MsSQLAuthentication = MSSQLAuthentication.WindowsIntegratedSecurity;
            TxtDBDatabase = "TorvoTro";
            InstallSHMUsingLocalSystemAccount = true;
            TxtSite = "Default Web Site";
            EnableHttp = true;
            BypassEmailServer = true;
            TxtSSLPort = "25";
            // Fresh lists replace any module choices made before.
            Modules = new List<string>();
            LicensedModules = new List<string>();
            // Clears the same collection rather than replacing it, so bound views keep working.
            InstallationMessages.Clear();
            InstallStatus = InstallStatusEnum.None;
            IsValid = true;
            // Runs after the defaults, so any value it sets wins over them.
            InstallURLHelper.CheckForInstallURLInResourceFile(this);
        }

        /// <summary>
        /// Plain XML copy of the setup.
        /// </summary>
        public void WriteSettings(string file)
        {
            // File.Create replaces an existing file of that name.
            using (FileStream stream = File.Create(file))
            {
                // Properties marked XmlIgnore, such as SourcePath and the install status, are not
                // written.
                serializer.Serialize(stream, this);
            }
            // Reached only when serialization did not throw, so SavedTo is unchanged after a
            // failed write.
            SavedTo = file;
        }

        /// <summary>
        /// Reads only the plain form; an InstallerSetup document makes Deserialize throw
        /// InvalidOperationException because its root element is not the expected one.
        /// </summary>
        public static WizardSetup LoadFromFile(string file)
        {
            WizardSetup setup;
            using (FileStream stream = File.OpenRead(file))
            {
                setup = (WizardSetup)serializer.Deserialize(stream);
            }
            // SavedTo is XmlIgnore, so it is set from the path after loading.
            setup.SavedTo = file;
            return setup;
        }

        /// <summary>
        /// The setup encrypted inside an InstallerSetup document.
        /// </summary>
        public void WriteInstallerSetup(string file)
        {
            // The whole setup is first serialized to a string, so it can be encrypted as one
            // value.
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, this);
            // The document starts empty, so WriteStringNode creates both the InstallerSetup root
            // and its Setup child.
            XmlDocument xdoc = new XmlDocument();
            // The serialized XML is stored as comma-separated byte values produced by
            // SettingsHelper.EncryptedString.
            SettingsHelper.WriteEncryptedStringNode(xdoc, "/InstallerSetup/Setup", writer.ToString());
            xdoc.Save(file);
            SavedTo = file;
        }

        /// <summary>
        /// Null when the file is not an InstallerSetup document, such as a plain copy.
        /// </summary>
        public static WizardSetup ReadInstallerSetup(string file)
        {
            // Only an XmlException is caught; a missing or unreadable file still throws to the
            // caller.
            XmlDocument xdoc = new XmlDocument();
            try
            {
                xdoc.Load(file);
            }
            catch (XmlException)
            {
                // A file that is not XML at all is also treated as not an InstallerSetup document.
                return null;
            }
            // A plain copy has the serializer's own root element, so it returns null here and the
            // caller can try LoadFromFile instead.
            if (xdoc.DocumentElement.Name != "InstallerSetup")
                return null;
            // DecryptedString returns text unchanged when it is not a byte list, so a Setup node
            // holding plain XML also loads. A missing node gives null, and new StringReader(null)
            // then throws ArgumentNullException.
            string xml = SettingsHelper.ReadDecryptedStringNode(xdoc.CreateNavigator(), "/InstallerSetup/Setup");
            WizardSetup setup = (WizardSetup)serializer.Deserialize(new StringReader(xml));
            setup.SavedTo = file;
            return setup;
        }

        #endregion

        #region Installed application

        /// <summary>
        /// Reads the install record, then the installed Settings.xml through the steps that read
        /// settings when steps are set.
        /// </summary>
        public void ReadInstalledApplicationInfo()
        {
            // Every other read here depends on the registry install record existing.
            IsInstalledOnLocalMachine = RegistryHelper.DecisionsRegistryExists();
            // Only checked when there is no record, so an installed server with its service never
            // counts as older.
            IsOlderVersionDetected = !IsInstalledOnLocalMachine && ServiceHelper.ServiceExists(SERVICE_NAME);
            // Without a record the remaining properties keep their current values.
            if (!IsInstalledOnLocalMachine)
                return;

            DestinationPath = RegistryHelper.GetValueFromDecisionsRegistry("DestinationPath");
            // An absent or unparsable value leaves HostingType as it was; a value such as
            // "IISHosting" is applied.
            if (Enum.TryParse(RegistryHelper.GetValueFromDecisionsRegistry("HostingType"), out HostingOptions hosting))
                HostingType = hosting;
            TxtSite = RegistryHelper.GetValueFromDecisionsRegistry("SiteName");
            TxtApplicationPool = RegistryHelper.GetValueFromDecisionsRegistry("ApplicationPool");
            // Does nothing while WizardSteps is null, so a caller can set the steps and call
            // ReadInstalledSettings again later.
            ReadInstalledSettings();
        }

        /// <summary>
        /// Reads the installed Settings.xml through the steps that read settings; nothing when
        /// the server is not installed or no steps are set.
        /// </summary>
        public void ReadInstalledSettings()
        {
            if (!IsInstalledOnLocalMachine || WizardSteps == null)
                return;
            // With no recorded server path this becomes the relative name "Settings.xml", looked
            // up in the current directory.
            string settingsFile = Path.Combine(GetDecisionsServerPath() ?? string.Empty, "Settings.xml");
            if (File.Exists(settingsFile))
            {
                // One read-only XPath document is shared by all readers, called in the order they
                // appear in WizardSteps.
                XPathNavigator nav = new XPathDocument(settingsFile).CreateNavigator();
                foreach (ISettingReader reader in WizardSteps.OfType<ISettingReader>())
                    reader.ReadSettingInfo(nav);
                // Done after the readers, so it captures the database type they read from the
                // installed file.
                InitialDataBaseType = DataBaseType;
            }
        }

        #endregion

        #region URLs

        /// <summary>
        /// Scheme, host and port of the portal base URL, such as "http://server:8080".
        /// </summary>
        public string GetDomainNameFromBaseUrl()
        {
            if (!Uri.TryCreate(TxtBaseUrl, UriKind.Absolute, out Uri url))
                return TxtBaseUrl;
            return url.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// The path of the portal base URL without slashes, such as "decisions"; empty for a site
        /// root.
        /// </summary>
        public string GetVirtualDirectoryName()
        {
            if (!Uri.TryCreate(TxtBaseUrl, UriKind.Absolute, out Uri url))
                return string.Empty;
            return url.AbsolutePath.Trim('/');
        }

        /// <summary>
        /// Null for a URL that is not absolute.
        /// </summary>
        public HttpWebRequest GetHttpWebRequest(string url)
        {
            // IsWellFormedUriString rejects relative strings such as "files/pkg" and ones with
            // unescaped spaces, so these give null.
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
                return null;
            return WebRequest.CreateHttp(url);
        }

        /// <summary>
        /// Falls back to the files beside the installer when the URL source does not answer.
        /// </summary>
        public void TestURLAndResetToStagedIfNotFound()
        {
            // Only a URL source is tested; the other sources are left as they are.
            if (AlternateInstallerSource != AlternateSource.URL)
                return;
            try
            {
                HttpWebRequest request = GetHttpWebRequest(TxtAlternateURLSource);
                // A malformed URL is thrown here so it lands in the same fallback as an
                // unreachable one.
                if (request == null)
                    throw new UriFormatException("Invalid URL " + TxtAlternateURLSource);
                // Milliseconds, so the check waits at most ten seconds for a response.
                request.Timeout = 10000;
                // The response is only opened and disposed. Any failure, including a timeout or an
                // HTTP error that the request throws, falls through to the catch.
                using (request.GetResponse())
                {
                }
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex, "Installer source " + TxtAlternateURLSource + " not found, using the staged files in " + SourcePath);
                // GetInstallerPackage then takes the package from SourcePath.
                AlternateInstallerSource = AlternateSource.Staged;
            }
        }

        #endregion

        #region Install

        public void BeginInstall(Dispatcher dispatcher)
        {
            DispatcherReporter reporter = new DispatcherReporter(dispatcher, this);
            // Install runs off the calling thread, reporting through the dispatcher-based
            // reporter. Being a background thread, it does not keep the process alive once the
            // application exits.
            new Thread(() => Install(reporter)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Installs or updates the server as the setup says; a failure is reported as the Error
        /// status with its message.
        /// </summary>
        public void Install(IStatusReporter reporter)
        {
            try
            {
                reporter.ReportStatus(InstallStatusEnum.Running);
                string serverPath = Path.Combine(DestinationPath, SERVER_FOLDER_NAME);
                // The package is fetched before anything is stopped, so a missing file or failed
                // download fails the install while the current server is still untouched.
                string packagePath = GetInstallerPackage(reporter);

                // Any existing server is stopped before its files and settings are replaced.
                if (InstallType == InstallType.ReInstall || IsInstalledOnLocalMachine)
                {
                    reporter.ReportMessage("Stopping the installed server...");
                    StopServer(HostingType);
                }

                // The && chain stops early, so DbHelper.DatabaseExists is never called for other
                // database types, Custom connections or when testing is skipped.
                if ((DataBaseType == DataBaseType.MSSQL || DataBaseType == DataBaseType.AZURE)
                    && SQLConnectionType == MSSQLConnectionType.Basic && !SkipDatabaseConnectionTesting && !DbHelper.DatabaseExists(this))
                {
                    reporter.ReportMessage("Creating database " + TxtDBDatabase + "...");
                    this.CreateDecisionsDatabase();
                }

                reporter.ReportMessage("Installing server package " + packagePath + "...");
                // The target folder must exist before the package is installed into it.
                Directory.CreateDirectory(serverPath);
                MsiUtility.InstallMsiWithoutUI(packagePath, serverPath);
                // Kept for the uninstall, which hands it to msiexec /x.
                string keptPackage = Path.Combine(DestinationPath, PACKAGE_FILE_NAME);
                // Full paths are compared ignoring case. When the package already sits at the kept
                // location, copying is skipped, because File.Copy onto the same file throws an
                // IOException.
                if (!string.Equals(Path.GetFullPath(packagePath), Path.GetFullPath(keptPackage), StringComparison.OrdinalIgnoreCase))
                    File.Copy(packagePath, keptPackage, true);

                reporter.ReportMessage("Writing Settings.xml...");
                // Written after the package install, so the Settings.xml the package placed there
                // is the base that the steps change.
                WriteServerSettings(Path.Combine(serverPath, "Settings.xml"));

                reporter.ReportMessage("Writing the list of modules to install...");
                // Merged and deduplicated by exact, case-sensitive string comparison.
                ModuleHelper.WriteInstallModuleStartupFile(serverPath, Modules.Concat(LicensedModules).Distinct().ToArray());

                if (!string.IsNullOrEmpty(TxtExistingKeyFile))
                {
                    reporter.ReportMessage("Restoring encryption keys from " + TxtExistingKeyFile + "...");
                    // Overwrites any keys file the package installed.
                    File.Copy(TxtExistingKeyFile, Path.Combine(serverPath, EncryptionKeys.ENCRYPTION_KEYS_FILE_NAME), true);
                }

                if (HostingType == HostingOptions.IISHosting)
                    HostInIIS(reporter, serverPath);
                else
                    HostAsService(reporter, serverPath);

                reporter.ReportMessage("Recording the installation...");
                // These values are what ReadInstalledApplicationInfo, GetDecisionsServerPath and
                // UnInstall read back. A root install records an empty VirtualDirectoryName, so
                // UnInstall removes no IIS application.
                RegistryHelper.SetValueInDecisionsRegistry("DestinationPath", DestinationPath);
                RegistryHelper.SetValueInDecisionsRegistry("DecisionsServerPath", serverPath);
                RegistryHelper.SetValueInDecisionsRegistry("InstallerPackage", keptPackage);
                RegistryHelper.SetValueInDecisionsRegistry("HostingType", HostingType.ToString());
                RegistryHelper.SetValueInDecisionsRegistry("SiteName", TxtSite);
                RegistryHelper.SetValueInDecisionsRegistry("ApplicationPool", TxtApplicationPool);
                RegistryHelper.SetValueInDecisionsRegistry("VirtualDirectoryName", GetVirtualDirectoryName());
                // Set only after every step has succeeded.
                IsInstalledOnLocalMachine = true;

                reporter.ReportMessage("Installation completed.");
                reporter.ReportStatus(InstallStatusEnum.Success);
            }
            catch (Exception ex)
            {
                // The failure is reported and not rethrown, so the caller learns of it only
                // through the Error status. Steps that already ran stay in effect.
                Log.Current.LogError(ex, "Installation failed");
                reporter.ReportMessage("Installation failed: " + ex.Message);
                reporter.ReportStatus(InstallStatusEnum.Error);
            }
        }

        /// <summary>
        /// The package from the chosen source: a URL is downloaded to the temporary folder with
        /// its progress reported.
        /// </summary>
        private string GetInstallerPackage(IStatusReporter reporter)
        {
            string packagePath;
            if (AlternateInstallerSource == AlternateSource.URL)
            {
                // The package file name is appended to the base URL with exactly one slash between
                // them.
                string url = TxtAlternateURLSource.TrimEnd('/') + "/" + PACKAGE_FILE_NAME;
                // Downloads go to a fixed file in a subfolder of the temporary folder, replacing
                // any earlier download.
                packagePath = Path.Combine(Path.GetTempPath(), "TorvoTro", PACKAGE_FILE_NAME);
                Directory.CreateDirectory(Path.GetDirectoryName(packagePath));
                reporter.ReportMessage("Downloading " + url + "...");
                // GetHttpWebRequest gives null for a URL that is not absolute, and the throw
                // expression turns that into an exception.
                HttpWebRequest request = GetHttpWebRequest(url) ?? throw new UriFormatException("Invalid URL " + url);
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(packagePath))
                {
                    byte[] buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        total += read;
                        // ContentLength is -1 when the server does not send a length, and then no
                        // percentage is reported. With 50,000,000 bytes expected and 25,000,000
                        // read, 50 is reported.
                        if (response.ContentLength > 0)
                            reporter.ReportCompletedPercentage(total * 100f / response.ContentLength);
                    }
                }
            }
            else if (AlternateInstallerSource == AlternateSource.Directory)
                packagePath = Path.Combine(TxtAlternateDirectorySource, PACKAGE_FILE_NAME);
            else
                packagePath = Path.Combine(SourcePath, PACKAGE_FILE_NAME);

            // Checked for every source, so a download that left no file, or a wrong folder, fails
            // here with the path in the message.
            if (!File.Exists(packagePath))
                throw new FileNotFoundException("Server package not found: " + packagePath, packagePath);
            return packagePath;
        }

        /// <summary>
        /// Starts from the Settings.xml the package installed, or an empty one, and lets each step
        /// that writes settings add its part.
        /// </summary>
        private void WriteServerSettings(string settingsFile)
        {
            XmlDocument xdoc = new XmlDocument();
            // The package normally supplies Settings.xml; otherwise the document starts with an
            // empty Settings root.
            if (File.Exists(settingsFile))
                xdoc.Load(settingsFile);
            else
                xdoc.AppendChild(xdoc.CreateElement("Settings"));
            // A null WizardSteps means no writers, and the file is saved unchanged or as an empty
            // root.
            foreach (ISettingWriter writer in (WizardSteps ?? new List<IWizardStep>()).OfType<ISettingWriter>())
                writer.WriteSetting(xdoc);
            // The file storage folder is created before the settings that name it are saved.
            if (!string.IsNullOrEmpty(TxtFileStoragePath))
                Directory.CreateDirectory(TxtFileStoragePath);
            xdoc.Save(settingsFile);
        }

        private void HostInIIS(IStatusReporter reporter, string serverPath)
        {
            // The default is stored back into the property, so the pool that is created and
            // recorded matches.
            if (string.IsNullOrEmpty(TxtApplicationPool))
                TxtApplicationPool = DEFAULT_APPLICATION_POOL;
            // A pool is created only when IIS does not already list one with this name.
            if (!IISHelper.GetIISApplicationPools().Contains(TxtApplicationPool))
            {
                reporter.ReportMessage("Creating application pool " + TxtApplicationPool + "...");
                IISHelper.CreateApplicationPool(TxtApplicationPool);
            }
            string virtualDirectory = GetVirtualDirectoryName();
            // An empty path in TxtBaseUrl hosts the server on the site root.
            if (string.IsNullOrEmpty(virtualDirectory))
            {
                reporter.ReportMessage("Hosting the server on the root of " + TxtSite + "...");
                IISHelper.InstallOnRootIIS(serverPath, TxtSite, TxtApplicationPool);
            }
            else if (!IISHelper.ApplicationHostedInIIS(TxtSite, virtualDirectory))
            {
                // An application that already exists is left as it is, so a reinstall keeps its
                // current IIS application.
                reporter.ReportMessage("Creating IIS application /" + virtualDirectory + " on " + TxtSite + "...");
                IISHelper.CreateIISVirtualDirectory(serverPath, virtualDirectory, TxtSite, TxtApplicationPool);
            }
            reporter.ReportMessage("Starting IIS...");
            // Started in every case, since StopServer may have stopped IIS at the start of
            // Install.
            IISHelper.StartIIS();
        }

        private void HostAsService(IStatusReporter reporter, string serverPath)
        {
            // A service that already exists is kept with its current account; the account fields
            // only apply to a new registration.
            if (!ServiceHelper.ServiceExists(SERVICE_NAME))
            {
                string account = null;
                string password = null;
                // Otherwise account and password stay null and none is passed to the registration.
                if (!InstallSHMUsingLocalSystemAccount && !string.IsNullOrEmpty(TxtServiceAccountUsername))
                {
                    account = TxtServiceAccountUsername;
                    // Works for an encrypted byte list or plain text, as DecryptedString returns
                    // plain text unchanged.
                    password = SettingsHelper.DecryptedString(TxtServiceAccountPassword);
                    reporter.ReportMessage("Granting " + account + " the right to log on as a service...");
                    // The account receives the service log-on right before the service that uses
                    // it is registered.
                    LsaWrapperCaller.AddPrivileges(account, "SeServiceLogonRight");
                }
                reporter.ReportMessage("Registering the " + SERVICE_DISPLAY_NAME + " service...");
                ServiceHelper.InstallService(SERVICE_NAME, SERVICE_DISPLAY_NAME, Path.Combine(serverPath, SERVICE_NAME + ".exe"), account, password);
            }
            reporter.ReportMessage("Starting the " + SERVICE_DISPLAY_NAME + " service...");
            // Started whether the service was just registered or already existed.
            ServiceHelper.StartApplicationService(SERVICE_NAME);
        }

        private static void StopServer(HostingOptions hosting)
        {
            // IIS hosting stops IIS as a whole, not just the server's application.
            if (hosting == HostingOptions.IISHosting)
                IISHelper.StopIIS();
            else
            {
                // The watcher service is stopped before the server service.
                ServiceHelper.StopApplicationService(null, WATCHER_SERVICE_NAME, WATCHER_SERVICE_DISPLAY_NAME);
                ServiceHelper.StopApplicationService(null, SERVICE_NAME, SERVICE_DISPLAY_NAME);
            }
        }

        /// <summary>
        /// Removes what Install recorded: the IIS application or the service, then the package.
        /// With removeInstallRecord the install record is deleted too, so the machine reads as
        /// having nothing installed.
        /// </summary>
        public void UnInstall(IStatusReporter reporter, bool removeInstallRecord)
        {
            try
            {
                // The recorded hosting type wins, because the current setup may have been changed
                // since the install. HostingType is used only when no valid value is recorded.
                HostingOptions hosting = Enum.TryParse(RegistryHelper.GetValueFromDecisionsRegistry("HostingType"), out HostingOptions recorded) ? recorded : HostingType;
                reporter.ReportMessage("Stopping the server...");
                StopServer(hosting);
                if (hosting == HostingOptions.IISHosting)
                {
                    // A root install recorded an empty name, so no IIS application is removed.
                    string virtualDirectory = RegistryHelper.GetValueFromDecisionsRegistry("VirtualDirectoryName");
                    if (!string.IsNullOrEmpty(virtualDirectory))
                    {
                        reporter.ReportMessage("Removing IIS application /" + virtualDirectory + "...");
                        // The site also comes from the install record, not from TxtSite.
                        IISHelper.DeleteIISVirtualDirectory(virtualDirectory, RegistryHelper.GetValueFromDecisionsRegistry("SiteName"));
                    }
                }
                else if (ServiceHelper.ServiceExists(SERVICE_NAME))
                {
                    reporter.ReportMessage("Removing the " + SERVICE_DISPLAY_NAME + " service...");
                    ServiceHelper.DeleteService(SERVICE_NAME);
                }

                // The path of the package copy that Install kept, passed as both arguments of the
                // package removal.
                string package = RegistryHelper.GetValueFromDecisionsRegistry("InstallerPackage");
                if (!string.IsNullOrEmpty(package))
                {
                    reporter.ReportMessage("Removing server package...");
                    MsiUtility.UnInstallMsiWithoutUI(package, package);
                }
                // IIS is started again because StopServer stopped it above.
                if (hosting == HostingOptions.IISHosting)
                    IISHelper.StartIIS();

                // Without removeInstallRecord the registry values stay, so a later
                // ReadInstalledApplicationInfo still finds an install even though the property is
                // false here.
                if (removeInstallRecord)
                    RegistryHelper.DeleteDecisionsRegistry();
                IsInstalledOnLocalMachine = false;
                reporter.ReportMessage(UNINSTALL_COMPLETED_MESSAGE);
                InstallMessage = UNINSTALL_COMPLETED_MESSAGE;
            }
            catch (Exception ex)
            {
                Log.Current.LogError(ex, "Uninstall failed");
                reporter.ReportMessage("Uninstall failed: " + ex.Message);
                // Unlike Install, a failure is rethrown after being reported, so the caller must
                // handle it.
                throw;
            }
        }

        #endregion
    }
}
