namespace ComponentOwl.Core.Services {
    using System.Net;

    /// <summary>
    /// The server from/to which to send/receive information.
    /// </summary>
    public sealed class Server {
        /// <summary>
        /// Contains the "activate" script.
        /// </summary>
        public const string ScriptActivate = "activate";
        /// <summary>
        /// Contains the "check_update" script.
        /// </summary>
        public const string ScriptCheckUpdate = "check_update";
        /// <summary>
        /// Contains the "feedback" script.
        /// </summary>
        public const string ScriptFeedback = "feedback";
        /// <summary>
        /// Contains the "get_licenses" script.
        /// </summary>
        public const string ScriptGetLicenses = "get_licenses";
        /// <summary>
        /// Contains the "get_products" script.
        /// </summary>
        public const string ScriptGetProducts = "get_products";
        /// <summary>
        /// Contains the "get_serial_numbers" script.
        /// </summary>
        public const string ScriptGetSerialNumbers = "get_serial_numbers";
        /// <summary>
        /// Contains the "keygen" script.
        /// </summary>
        public const string ScriptKeygen = "keygen";
        /// <summary>
        /// Contains the "renew_license" script.
        /// </summary>
        public const string ScriptRenewLicense = "renew_license";
        /// <summary>
        /// Contains the "update_product" script.
        /// </summary>
        public const string ScriptUpdateProduct = "update_product";

        #region Components
        /// <summary>
        /// All fields are set once in the constructor, so an instance can be shared freely.
        /// </summary>
        private readonly string name;
        private readonly string hostName;
        private readonly NetworkCredential credentials;
        private readonly string scriptRoot;
        #endregion

        #region Public properties
        /// <summary>
        /// Gets the name of the server.
        /// </summary>
        public string Name {
            get { return this.name; }
        }
        /// <summary>
        /// Gets the host name of the server.
        /// </summary>
        public string HostName {
            get { return this.hostName; }
        }
        /// <summary>
        /// Gets the network credentials for the server (or <c>null</c> to use the default credentials).
        /// </summary>
        public NetworkCredential Credentials {
            // Null here tells the web request to use the default credentials.
            get { return this.credentials; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Server"/> class.
        /// </summary>
        /// <param name="name">The name of the server.</param>
        /// <param name="hostName">The host name of the server.</param>
        /// <param name="userName">The user name for the server (or an empty <see cref="string">string</see> to use the default credentials).</param>
        /// <param name="password">The password for the server.</param>
        /// <param name="scriptRoot">The script root for the server (including its ending "/").</param>
        /// <exception cref="ArgumentNullException"><paramref name="name"/>, <paramref name="hostName"/>, <paramref name="userName"/> (if not <c>null</c>
        /// or empty) or <paramref name="password"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException"><paramref name="name"/> or <paramref name="hostName"/> is <c>null</c>, empty or consists exclusively
        /// of white-space characters.</exception>
        public Server(string name, string hostName, string userName, string password, string scriptRoot) {
            Checks.CheckString(name, "name");
            Checks.CheckString(hostName, "hostName");
            Checks.CheckNotNull(userName, "userName");
            Checks.CheckNotNull(password, "password");
            // scriptRoot may be empty but not null. GetScriptPath concatenates it directly, so a
            // non-empty root must end with "/".
            Checks.CheckNotNull(scriptRoot, "serverScriptRoot");
            this.name = name;
            this.hostName = hostName;
            // An empty user name yields null credentials, meaning default credentials. The
            // password is then ignored but must still be non-null.
            this.credentials = userName.Length != 0 ? new NetworkCredential(userName, password) : null;
            this.scriptRoot = scriptRoot;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Gets the script path for the specified script.
        /// </summary>
        /// <param name="scriptName">The base name of the script.</param>
        /// <returns>The script path for the specified script.</returns>
        public string GetScriptPath(string scriptName) {
            // No separator is inserted. For example, root "scripts/" and name "feedback" give
            // "scripts/feedback.php".
            return this.scriptRoot + scriptName + ".php";
        }

        /// <summary>
        /// Returns a string that represents the current instance.
        /// </summary>
        /// <returns>A string that represents the current instance.</returns>
        public override string ToString() {
            // The name alone serves as the display text, for example in lists.
            return this.name;
        }
        #endregion
    }
}
