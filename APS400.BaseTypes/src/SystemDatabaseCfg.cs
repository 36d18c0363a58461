using System;
using System.ComponentModel;
using System.Data.Common;
using System.Xml;

namespace APS400.BaseTypes
{
    /// <summary>
    /// Configuration class for the System database containing users and system settings.
    /// </summary>
    public class SystemDatabaseCfg : IChanged
    {
        #region Events

        public event EventHandler OnChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Enables or disables tchanged state.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool Changed {
            // Setting true raises OnChanged every time, even if already true; setting false never
            // raises it.
            get { return _changed; }
            set {
                _changed = value;
                if ((_changed) && (OnChanged != null)) {
                    OnChanged(this, EventArgs.Empty);
                }
            }
        }

        [System.ComponentModel.Browsable(false)]
        public string ConnectionString {
            get
            {
                // An empty login selects Windows integrated security and leaves the password out
                // of the string.
                if (_loginName == string.Empty)
                {
                    // Example: server "(local)" gives "Server = (local); Database =
                    // APS400nAdministrator; Trusted_Connection = True;".
                    return string.Format("Server = {0}; Database = {1}; Trusted_Connection = True;",
                        Quoted(_serverName), DatabaseName);
                }
                else
                {
                    // The password is written into the string as plain text, and SaveCfg stores
                    // this string in the XML. A value holding ";" or quotes is quoted.
                    return string.Format("Server = {0}; Database = {1}; User Id = {2}; Password = {3}; Trusted_Connection = False",
                        Quoted(_serverName), DatabaseName, Quoted(_loginName), Quoted(_password));
                }
            }
        }

        [System.ComponentModel.Category("Database")]
        [System.ComponentModel.Description("Name of the database server (if you are using SQL Server Express the default is COMPUTER_NAME\\SQLExpress where the COMPUTER_NAME is the name of the computer where the SQL Server Express installation resides).")]
        public string ServerName
        {
            get { return _serverName; }
            set
            {
                if (_serverName != value)
                {
                    _serverName = value;
                    Changed = true;
                }
            }
        }

        [System.ComponentModel.Category("Database")]
        [System.ComponentModel.Description("Name of the database (APS400nAdministrator by default).")]
        public string DatabaseName
        {
            // The getter resets the name to the fixed value, so any name read by LoadCfg is
            // replaced on the next read.
            get
            {
                // database name is enforced not to be able to change
                if (_databaseName != "APS400nAdministrator")
                    _databaseName = "APS400nAdministrator";
                return _databaseName;
            }
        }

        [System.ComponentModel.Category("Security")]
        [System.ComponentModel.Description("Login name for the SQL server security or blank for Windows NT Integrated Security (recomended).")]
        public string LoginName
        {
            get { return _loginName; }
            set
            {
                if (_loginName != value)
                {
                    _loginName = value;
                    Changed = true;
                }
            }
        }

        [System.ComponentModel.Category("Security")]
        [System.ComponentModel.Description("Password for the SQL server standard security (not recomended).")]
        public string Password
        {
            get { return _password; }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    Changed = true;
                }
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Cconstructor.
        /// </summary>
        public SystemDatabaseCfg()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the the type as a string.
        /// </summary>
        /// <returns>Returns the the type as a string.</returns>
        public override string ToString()
        {
            return "System database";
        }

        /// <summary>
        /// Loads the configuration.
        /// </summary>
        /// <param name="n">XML node containing configuration.</param>
        /// <returns>Returns (true) if success.</returns>
        public virtual bool LoadCfg(XmlNode n) {
            // Without the attribute the current values stay, and the load still reports success.
            if (n.Attributes["ConnectionString"] != null)
            {
                // The string is split as a connection string, so a quoted value may hold ";" or "=".
                DbConnectionStringBuilder values = new DbConnectionStringBuilder();
                values.ConnectionString = n.Attributes["ConnectionString"].Value;
                foreach (string key in values.Keys)
                {
                    string[] pair = new string[] { key, values[key].ToString() };
                    // Keys are matched ignoring case and are trimmed of spaces; unknown keys
                    // such as Trusted_Connection are ignored.
                    if (string.Compare(pair[0], "Server", true) == 0)
                    {
                        // Loading writes the fields directly, so no change event fires until
                        // Changed is set below.
                        _serverName = pair[1];
                    }
                    else if (string.Compare(pair[0], "Database", true) == 0)
                    {
                        _databaseName = pair[1];
                    }
                    else if (string.Compare(pair[0], "User Id", true) == 0)
                    {
                        _loginName = pair[1];
                    }
                    else if (string.Compare(pair[0], "Password", true) == 0)
                    {
                        _password = pair[1];
                    }
                }
            }

            // Loading always clears the changed flag and raises no event.
            Changed = false;
            return true;
        }

        /// <summary>
        /// Saves the configuration.
        /// </summary>
        /// <param name="doc">XMLX document where the configuration will be saved.</param>
        /// <returns>Returns the element holding the configuration.</returns>
        /// <remarks>
        ///    Sets the Changed property to (false).
        /// </remarks>
        public virtual XmlElement SaveCfg(XmlDocument doc)
        {
            XmlElement root = doc.CreateElement(_nodeName);
            // The settings are stored only as the built connection string, which LoadCfg parses
            // back.
            root.SetAttribute("ConnectionString", ConnectionString);
            Changed = false;

            return root;
        }

        /// <summary>
        /// The value as a connection string takes it: quoted where it holds ";", quotes or outer spaces.
        /// </summary>
        private static string Quoted(string value)
        {
            System.Text.StringBuilder pair = new System.Text.StringBuilder();
            DbConnectionStringBuilder.AppendKeyValuePair(pair, "k", value);
            return pair.ToString(2, pair.Length - 2);
        }

        #endregion

        #region Private data members

        protected bool _changed;
        /// <summary>
        /// Derived classes replace this to save under their own element name.
        /// </summary>
        protected string _nodeName = "SystemDatabase";

        /// <summary>
        /// With these defaults and an empty login, ConnectionString uses integrated security on the
        /// local server.
        /// </summary>
        private string _serverName = "(local)";
        private string _databaseName = "APS400nAdministrator";
        private string _loginName = string.Empty;
        private string _password = string.Empty;

        #endregion
    }
}
