/*
 * Wizard step where the user picks the database type (SQL Server, Azure SQL or PostgreSQL), the
 * connection mode and the authentication, all kept on the shared _window.Setup object. Radio and
 * text handlers update Setup as the user edits. SQL Server server and custom-string entries are
 * cached so that a detour through PostgreSQL can restore them. When the base class runs DoWork on
 * its worker thread, the connection test dialog is shown on the UI thread, and hasStepCompleted
 * stays true only if that test passes. WriteSetting and ReadSettingInfo persist the choices to the
 * settings XML, with the connection string encrypted.
 */
using PelriVik.Utilities;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.XPath;

namespace PelriVik.WizUI
{
    /// <summary>
    /// Interaction logic for DataBaseConfigurationStep.xaml
    /// </summary>
    public partial class DataBaseConfigurationStep : BaseWizardStep, ISettingWriter, ISettingReader, IShowInNavigationList, IBeforeShowUI, IAfterStepCompleted
    {





        public override int Order
        {
            get
            {
                return 5;
            }
        }

        public override string Title
        {
            get
            {
                return "Database Setup";
            }
        }

        public override string Description
        {
            get
            {
                return "Configure and test database connection.";
            }
        }

        public override bool CanSkipStep
        {
            get
            {
                // The step can be skipped only on a local reinstall where settings are not being
                // changed on update.
                return _window.Setup.IsInstalledOnLocalMachine && !_window.Setup.ChangeSettingsOnUpdate;
            }
        }

        public bool IsActive
        {
            get;
            set;
        }

        public string DisplayText
        {
            get
            {
                return Title;
            }
        }

        /// <summary>
        /// Result of the most recent connection test dialog, read by DoWork once the dialog closes.
        /// It starts as None, which DoWork does not treat as a pass.
        /// </summary>
        private TaskStatus checkTaskStatus = TaskStatus.None;
        /// <summary>
        /// Cache of the server and custom connection string entered or loaded for SQL Server types.
        /// SetDbServerAndConnectionString writes them back into Setup after each type change.
        /// </summary>
        private string dBServer = null, customConnectionString = null;
        /// <summary>
        /// pgsqlPicked records whether PostgreSQL is the current type. isCustomBeforePostgres holds
        /// the connection mode that was checked before PostgreSQL forced Custom, so it can be
        /// restored later.
        /// </summary>
        private bool pgsqlPicked = false, isCustomBeforePostgres = false;

        public DataBaseConfigurationStep(MainWindow mainWindow) : base(mainWindow)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the database type, connection type and authentication in Setup from the current
        /// radio states on every call, so any radio change leaves Setup consistent with the screen.
        /// </summary>
        private void InstallationParametersCustomized(object sender, RoutedEventArgs e)
        {
            // Returns with no changes when the step was built without a window.
            if (_window == null)
                return;

            // Swap back to the previous options when PGSQL is deselected.
            if (pgsqlPicked && !radioPGSQL.IsChecked.Value)
            {
                pgsqlPicked = false;
                // Example: Basic was checked, then PostgreSQL forced Custom. Unchecking PostgreSQL
                // with isCustomBeforePostgres false checks Basic again.
                radioBaseConnection.IsChecked = !isCustomBeforePostgres;
                radioCustomConnection.IsChecked = isCustomBeforePostgres;
            }

            if (radioMSSQL.IsChecked.Value)
            {
                _window.Setup.DataBaseType = DataBaseType.MSSQL;
                SetDbServerAndConnectionString();
            }
            else if (radioAZURE.IsChecked.Value)
            {
                _window.Setup.DataBaseType = DataBaseType.AZURE;
                SetDbServerAndConnectionString();
            }
            else if (radioPGSQL.IsChecked.Value)
            {
                // When PGSQL is picked for the first time, remember what the last options were.
                if (!pgsqlPicked)
                {
                    // This is captured only on the first pick. After that, Custom is forced, and
                    // reading it again would overwrite the remembered mode.
                    isCustomBeforePostgres = radioCustomConnection.IsChecked.GetValueOrDefault();
                }
                pgsqlPicked = true;
                _window.Setup.DataBaseType = DataBaseType.POSTGRES;
                // Force the custom connection because we don't have a template for posgresql.
                radioCustomConnection.IsChecked = true;
                SetDbServerAndConnectionString();
            }

            // True for MSSQL and Azure, false for PostgreSQL.
            _window.Setup.IsSQLServer = radioAZURE.IsChecked.Value || radioMSSQL.IsChecked.Value;
            // PostgreSQL always ends up as Custom here because of the forced check above.
            _window.Setup.SQLConnectionType = radioCustomConnection.IsChecked.Value ? MSSQLConnectionType.Custom : MSSQLConnectionType.Basic;

            if (radioWinSecurity.IsChecked.Value)
            {
                _window.Setup.MsSQLAuthentication = MSSQLAuthentication.WindowsIntegratedSecurity;
            }
            else if (radioSQLSecurity.IsChecked.Value)
            {
                _window.Setup.MsSQLAuthentication = MSSQLAuthentication.SQLServerSecurity;
            }

            // For SQL Server types, any authentication other than SQL Server security falls back
            // to Windows integrated security.
            if ((_window.Setup.DataBaseType == DataBaseType.MSSQL || _window.Setup.DataBaseType == DataBaseType.AZURE) &&
                _window.Setup.MsSQLAuthentication != MSSQLAuthentication.SQLServerSecurity)
                _window.Setup.MsSQLAuthentication = MSSQLAuthentication.WindowsIntegratedSecurity;
        }

        /// <summary>
        /// On the first call, while the cache is empty, the cache is seeded from Setup only if the
        /// initial database type was MSSQL or Azure. The cached values are then written back to
        /// Setup. Example: if the initial type was PostgreSQL, dBServer stays null and
        /// Setup.TxtDBServer is set to null.
        /// </summary>
        private void SetDbServerAndConnectionString()
        {
            // Save off the custom values so radio picks can override then resume.

            if (String.IsNullOrEmpty(dBServer))
            {
                if (_window.Setup.InitialDataBaseType == DataBaseType.MSSQL || _window.Setup.InitialDataBaseType == DataBaseType.AZURE)
                {
                    dBServer = _window.Setup.TxtDBServer;
                    customConnectionString = _window.Setup.CustomConnectionString;
                }
            }

            _window.Setup.TxtDBServer = dBServer;
            _window.Setup.CustomConnectionString = customConnectionString;
        }

        private void txtCustomConnectionString_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The cache is updated only while a SQL Server type is selected, so text typed for
            // PostgreSQL never replaces the saved SQL Server string.
            if (radioMSSQL.IsChecked == true || radioAZURE.IsChecked == true)
            {
                customConnectionString = txtCustomConnectionString.Text;
            }
        }

        private void txtDBServer_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (radioMSSQL.IsChecked == true || radioAZURE.IsChecked == true)
            {
                dBServer = txtDBServer.Text;
            }
        }

        private void txtDBPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Stores every change directly, whatever the type; SetTxtDBPassword applies the type
            // filter only on test and on Next.
            _window.Setup.TxtDBPassword = txtDBPassword.Password;
        }

        /// <summary>
        /// Test button: revalidates first and stops on invalid fields. It passes false so the
        /// dialog stays open for the user to read the result.
        /// </summary>
        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            ReValidateControls();

            if (!_window.Setup.IsValid)
            {
                MessageBox.Show("Some fields are invalid. Please review them before you continue.", "Error");
                return;
            }

            SetTxtDBPassword(txtDBPassword.Password);
            RunTestConnectionInDialog(false);
        }

        /// <summary>
        /// Revalidates the bound connection fields: the custom connection
        /// string, or the server, database and login name.
        /// </summary>
        private void ReValidateControls()
        {
            // The list is built on each call, from the connection type checked now, so a switch
            // between Basic and Custom changes which fields are revalidated.
            var bindingsToUpdate = new List<System.Windows.Data.BindingExpression>();

            // Basic mode revalidates the database, server and login fields, while Custom mode
            // revalidates only the connection string.
            if (radioCustomConnection.IsChecked == false)
            {
                bindingsToUpdate.Add(txtDBDatabase.GetBindingExpression(TextBox.TextProperty));
                bindingsToUpdate.Add(txtDBServer.GetBindingExpression(TextBox.TextProperty));
                bindingsToUpdate.Add(txtUserID.GetBindingExpression(TextBox.TextProperty));
            }
            else
                bindingsToUpdate.Add(txtCustomConnectionString.GetBindingExpression(TextBox.TextProperty));

            if (bindingsToUpdate.Count > 0)
            {
                // Always set the state to valid and then revalidate.
                _window.Setup.IsValid = true;

                bindingsToUpdate.ForEach(b => b.UpdateTarget());
            }
        }

        /// <summary>
        /// Stores the password only for SQL Server database types.
        /// </summary>
        private void SetTxtDBPassword(string password)
        {
            // Example: with PostgreSQL selected, the default branch returns and
            // Setup.TxtDBPassword keeps its earlier value.
            switch (_window.Setup.DataBaseType)
            {
                case DataBaseType.MSSQL:
                case DataBaseType.AZURE:
                    break;

                default:
                    return;
            }

            _window.Setup.TxtDBPassword = password;
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, so checkTaskStatus holds this run's result
        /// before this method returns. Only Failed produces an error box.
        /// </summary>
        private void RunTestConnectionInDialog(bool autoCloseOnOk)
        {
            TestConnectionDialog dlg = new TestConnectionDialog(_window, autoCloseOnOk);
            dlg.Owner = _window;
            dlg.ShowDialog();

            checkTaskStatus = dlg.GetTaskStatus();
            if (checkTaskStatus == TaskStatus.Failed)
                MessageBox.Show(dlg.GetTaskErrorMessage(), "Error");
        }

        /// <summary>
        /// Runs on the worker thread. The base call triggers the spinner and sets hasStepCompleted
        /// to true, and the checks below may clear it again. Controls are read through
        /// Dispatcher.Invoke because they belong to the UI thread. Next and Cancel stay disabled
        /// until OnCompleteWork.
        /// </summary>
        public override void DoWork(object sender, DoWorkEventArgs e)
        {
            base.DoWork(sender, e);

            string connectionString = string.Empty, password = string.Empty;
            Dispatcher.Invoke(() =>
            {
                _window.btnNext.IsEnabled = false;
                _window.btnCancel.IsEnabled = false;
                connectionString = txtCustomConnectionString.Text;
                password = txtDBPassword.Password;
            });

            // Touches only Setup, so it runs on the worker thread.
            SetTxtDBPassword(password);

            // Revalidation and the modal dialog need the UI thread. Invoke blocks the worker until
            // the dialog closes, so checkTaskStatus is current for the checks below.
            Dispatcher.Invoke(() =>
            {
                ReValidateControls();
                RunTestConnectionInDialog(true);
            });

            // Any non-empty custom connection string text marks Setup as valid, even after a
            // failed revalidation.
            if (!_window.Setup.IsValid && !string.IsNullOrEmpty(connectionString))
                _window.Setup.IsValid = true;

            // Success and Warning both count as passing. None and Failed keep the wizard on this
            // step.
            if (checkTaskStatus == TaskStatus.Success || checkTaskStatus == TaskStatus.Warning)
                _window.Setup.IsValid = true;
            else
                hasStepCompleted = false;

            if (!_window.Setup.IsValid)
            {
                MessageBox.Show("Some fields are invalid. Please review them before you continue.", "Error");
                hasStepCompleted = false;
            }
        }

        /// <summary>
        /// Re-enables Next and Cancel before the base class shows any error or advances. This runs
        /// on the UI thread, so Invoke executes the lambda directly.
        /// </summary>
        public override void OnCompleteWork(object sender, RunWorkerCompletedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                _window.btnNext.IsEnabled = true;
                _window.btnCancel.IsEnabled = true;
            });

            base.OnCompleteWork(sender, e);
        }

        /// <summary>
        /// The full connection string from GetDBConnectionString(true) is stored encrypted. The
        /// type is written as the same upper-case name that ReadSettingInfo compares against.
        /// </summary>
        public void WriteSetting(XmlDocument xdoc)
        {
            Log.Current.LogDebug("writting database info into settings.xml");

            SettingsHelper.WriteStringNode(xdoc, "/Settings/DatabaseConnectString", SettingsHelper.EncryptedString(_window.Setup.GetDBConnectionString(true)));
            if (_window.Setup.DataBaseType == DataBaseType.MSSQL)
            {
                SettingsHelper.WriteStringNode(xdoc, "/Settings/DataBaseType", "MSSQL");
            }
            else if (_window.Setup.DataBaseType == DataBaseType.AZURE)
            {
                SettingsHelper.WriteStringNode(xdoc, "/Settings/DataBaseType", "AZURE");
            }
            else if (_window.Setup.DataBaseType == DataBaseType.POSTGRES)
            {
                SettingsHelper.WriteStringNode(xdoc, "/Settings/DataBaseType", "POSTGRES");
            }

            // The skip-check flag is written only when the advanced SQL options are shown.
            if (_window.Setup.ShowAdvancedSQLOptionsOnDBSetup)
            {
                SettingsHelper.WriteStringNode(xdoc, "/Settings/SkipEnforceDBExistsStep", _window.Setup.SkipDatabaseExistsChecksOnStartup.ToString().ToLower()); // must be lower for web.config parsing
            }
        }

        /// <summary>
        /// Decrypts the stored connection string. For SQL Server types it splits the string into
        /// the Basic fields. For PostgreSQL it keeps the whole string as a custom connection.
        /// </summary>
        public void ReadSettingInfo(XPathNavigator nav)
        {
            Log.Current.LogDebug("reading database info from settings.xml");

            string connectionString = SettingsHelper.DecryptedString(SettingsHelper.ReadStringNode(nav, "/Settings/DatabaseConnectString"));
            string databaseType = SettingsHelper.ReadStringNode(nav, "/Settings/DataBaseType");
            if (connectionString != null && (
                databaseType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase) ||
                databaseType.Equals("AZURE", StringComparison.OrdinalIgnoreCase)))
            {
                var dbParams = DbHelper.ParseMSSQLConnectionString(connectionString);

                if (databaseType == "MSSQL")
                {
                    _window.Setup.DataBaseType = DataBaseType.MSSQL;
                }
                else if (databaseType == "AZURE")
                {
                    _window.Setup.DataBaseType = DataBaseType.AZURE;
                }
                _window.Setup.CustomConnectionString = connectionString;

                // A loaded SQL Server connection is shown as Basic fields, while the full string
                // is also kept as CustomConnectionString.
                _window.Setup.SQLConnectionType = MSSQLConnectionType.Basic;

                var integratedSecurity = (bool)dbParams["IntegratedSecurity"];
                // IntegratedSecurity true selects Windows authentication, and false selects SQL
                // Server security with the parsed login and password.
                _window.Setup.MsSQLAuthentication = integratedSecurity ? MSSQLAuthentication.WindowsIntegratedSecurity : MSSQLAuthentication.SQLServerSecurity;

                _window.Setup.TxtDBServer = dbParams["DataSource"] as string;
                _window.Setup.TxtUserID = dbParams["UserID"] as string;
                _window.Setup.TxtDBPassword = dbParams["Password"] as string;
                _window.Setup.TxtDBDatabase = dbParams["InitialCatalog"] as string;
            }
            else if (databaseType.Equals("POSTGRES", StringComparison.OrdinalIgnoreCase))
            {
                _window.Setup.DataBaseType = DataBaseType.POSTGRES;
                _window.Setup.PostgresConnectionString = connectionString;
                _window.Setup.CustomConnectionString = connectionString;
                // PostgreSQL has no Basic template, so Custom is forced, as in
                // InstallationParametersCustomized.
                radioCustomConnection.IsChecked = true;
                SetDbServerAndConnectionString();
            }
        }

        /// <summary>
        /// WPF's PasswordBox.Password is not a bindable dependency property, so the stored password
        /// is copied in by hand each time the step is shown. An empty server name for a SQL Server
        /// type starts automatic server detection.
        /// </summary>
        public void BeforeShow()
        {
            txtDBPassword.Password = _window.Setup.TxtDBPassword;

            if ((_window.Setup.DataBaseType == DataBaseType.MSSQL ||
                _window.Setup.DataBaseType == DataBaseType.AZURE) && string.IsNullOrEmpty(_window.Setup.TxtDBServer))
            {
                AutoSetMSSQLServer();
            }
        }

        /// <summary>
        /// Checks if encryption keys step needs to be shown.
        /// </summary>
        public void AfterStepCompleted()
        {
            // setting it on a thread to check this on background cause it just does alot..
            System.Threading.Thread t = new System.Threading.Thread(DetermineToShowEncryptionKeysStep);
            // The thread is not joined. Setup.ShowEncryptionKeyPage is updated whenever the check
            // finishes.
            t.Start();
        }

        private void DetermineToShowEncryptionKeysStep()
        {
            _window.Setup.ShowEncryptionKeyPage = DbHelper.ShowEncryptionKeyPage(_window.Setup);
        }

        /// <summary>
        /// Called without await from BeforeShow, so the UI keeps going while the probe runs. The
        /// server is set to "(local)" first, and is replaced by "(local)\SQLEXPRESS" only if that
        /// instance opens with integrated security.
        /// </summary>
        private async void AutoSetMSSQLServer()
        {
            await Task.Run(() =>
            {
                try
                {
                    _window.Setup.TxtDBServer = "(local)";

                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                    builder.DataSource = "(local)\\SQLEXPRESS";
                    builder.IntegratedSecurity = true;
                    // Limits the probe to a 2-second wait when no SQLEXPRESS instance answers.
                    builder.ConnectTimeout = 2;

                    SqlConnection conn = null;
                    try
                    {
                        conn = new SqlConnection(builder.ConnectionString);

                        conn.Open();
                    }
                    finally
                    {
                        conn.Close();
                    }

                    // Reached only when Open did not throw.
                    _window.Setup.TxtDBServer = builder.DataSource;
                }
                catch (Exception)
                {
                    // A SqlException names the SQLEXPRESS instance that did not open, so every
                    // failure keeps the plain local server.
                    _window.Setup.TxtDBServer = "(local)";
                }
            });
        }
    }
}
