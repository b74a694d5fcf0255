using System;
using System.IO;
using System.Configuration;
using System.Diagnostics;

namespace AlviNor.Util.Config
{
    public class ProjectConfigException : Exception
    {
        public ProjectConfigException( string errMsg)
            : base(string.Format(@"{0}", errMsg))
        {
            Source = typeof(ConfigOps).FullName;
            HelpLink = @"http://projectconfig.example";
        }

        public ProjectConfigException(string errMsg, Exception e)
            : base(string.Format(@"{0}", errMsg), e)
        {
            Source = typeof(ConfigOps).FullName;
            HelpLink = @"http://projectconfig.example";
        }
    }

    public abstract class EnvironmentConnectionStrings
    {
        #region Public Fields

        public static string TeamProjectConnection;

        #endregion Public Fields
    }

	public class ConfigOps
	{
        #region Private Fields

        private const string AppConfigFileNameKeyQualifier = @"AppConfig-";
        private const string DomainConfigFileNameKeyQualifier = @"Domain-";
        private static object _lockThis = new object();
        private static readonly string TeamProjectEnvConfigFileName;

        #endregion Private Fields
        #region Private Constructors

        /// <summary>
        /// ConfigManager static constructor
        /// </summary>
        static ConfigOps()
        {
            // The file name needs the project name, so a missing TeamProjectName setting throws
            // here and the static constructor fails before anything else runs.
            TeamProjectEnvConfigFileName = GetTeamProjectName() + @".env.config";
            lock (_lockThis)
            {
                try
                {
                    ConfigurationManager.AppSettings.Set(ConfigKeys.TeamProjectConfigFile, TeamProjectEnvConfigFileName);

                    try
                    {
                        // GetTeamProjectVolume throws rather than returning empty when the
                        // variable is unset, so both the empty result and the exception fall back
                        // to deriving the volume from the base directory.
                        if (string.IsNullOrWhiteSpace(GetTeamProjectVolume()))
                            SetTeamProjectVolume();
                    }
                    catch
                    {
                        SetTeamProjectVolume();
                    }
                    try
                    {
                        if (string.IsNullOrWhiteSpace(GetTeamProjectPath()))
                            SetTeamProjectPath();
                    }
                    catch
                    {
                        SetTeamProjectPath();
                    }

                    Console.WriteLine(@"TeamProjectName: {0} - TeamProjectFullPath: {1}",
                                      GetTeamProjectName(),
                                      GetTeamProjectFullPath());

                    // Runs after the volume and path variables exist, so settings read from the
                    // layered files can rely on them being present in the process environment.
                    ReadConfigs();
                }
                catch (Exception e)
                {
                    // Wrapping means callers see a TypeInitializationException around this one;
                    // after a failure the type stays unusable for the rest of the AppDomain.
                    throw new ProjectConfigException(@"Unable to start ConfigOps.", e);
                }
            }
        }
        #endregion Private Constructors

        #region Private Methods

        /// <summary>
        /// MASTER ReadConfig Routine: Implements Bootstrap Order
        /// </summary>
        private static void ReadConfigs()
        {
            lock (_lockThis)
            {
                // Order sets precedence: each Set overwrites earlier values, so the project env
                // file overrides AppConfig- files and Domain- files override both, except where
                // domain keys get a prefix and land under new names.
                ReadConfigFiles(AppConfigFileNameKeyQualifier);
                ReadProjConfig();
                ReadConfigFiles(DomainConfigFileNameKeyQualifier);
            }
        }

        /// <summary>
        /// Config FileNameKey Value bootstrap Read routine: app.config file
        /// </summary>
        /// <param name="ConfigFileNameKeyQualifier"></param>
        /// <example></example>
        /// Using the AppConfigFileNameKeyQualifier constant Key...
        /// Search App.Config for Child Config file keys that match the pattern: 
        ///   "AppConfig-{ENVIRONMENT}"
        /// for the Env specified by the app.config Key "CurrentEnvironment" 
        private static void ReadConfigFiles(string ConfigFileNameKeyQualifier)
        {
            lock (_lockThis)
            {
                // AllKeys is captured before files are merged in, so keys added by one file are
                // not scanned as further file references in the same pass.
                var appSettingKeys = ConfigurationManager.AppSettings.AllKeys;
                foreach (var key in appSettingKeys)
                {
                    if (key.StartsWith(ConfigFileNameKeyQualifier, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(@"Found ConfigFileKey Key={0}, Value={1}", key, ConfigurationManager.AppSettings.Get(key));
                        // The value is tried as given first (absolute, or relative to the working
                        // directory), then relative to the application base directory.
                        var configInfo = new FileInfo(ConfigurationManager.AppSettings.Get(key));
                        if (!configInfo.Exists)
                        {
                            configInfo =
                                new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                                          ConfigurationManager.AppSettings.Get(key)));
                        }

                        if (configInfo.Exists)
                        {
                            if (AppConfigFileNameKeyQualifier.Equals(ConfigFileNameKeyQualifier,
                                                                     StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine(@"File Found, Reading AppConfigFile={0}", configInfo.FullName);
                                ReadConfig(configInfo);
                            }
                            else
                            {
                                if (DomainConfigFileNameKeyQualifier.Equals(ConfigFileNameKeyQualifier,
                                                                            StringComparison.OrdinalIgnoreCase))
                                {
                                    Console.WriteLine(@"File Found, Reading DomainConfigFile={0}", configInfo.FullName);
                                    // The domain is the file name up to its first dot, e.g.
                                    // "Sales.config" gives prefix "Sales-", so key "Url" is stored
                                    // as "Sales-Url". A name with no dot is read without a prefix.
                                    if (configInfo.Name.IndexOf(".") > -1)
                                    {
                                        var domain = configInfo.Name.Substring(0, configInfo.Name.IndexOf("."));
                                        ReadConfig(configInfo, domain + "-");
                                    }
                                    else
                                        ReadConfig(configInfo);

                                }
                                else
                                {
                                    ReadConfig(configInfo);
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine(@"File Not Found, ConfigFile={0}",
                                              configInfo.FullName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// read the packaged project config file
        /// </summary>
        private static void ReadProjConfig()
        {
            lock (_lockThis)
            {
                // Unlike referenced files, the packaged env file is looked up only in the base
                // directory and is required; its absence throws and aborts startup.
                var configInfo =
                    new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                              ConfigurationManager.AppSettings.Get(ConfigKeys.TeamProjectConfigFile)));
                if (!configInfo.Exists)
                    throw new FileNotFoundException(configInfo.FullName);

                ReadConfig(configInfo);
            }
        }

        /// <summary>
        /// read a configuration file
        /// </summary>
        /// <param name="configInfo">FileInfo</param>
        private static void ReadConfig(FileInfo configInfo)
        {
            ReadConfig(configInfo, String.Empty);
        }
        private static void ReadConfig(FileInfo configInfo, string KeyPrePend)
        {
            lock (_lockThis)
            {
                var fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = configInfo.FullName;
                // Each file is opened as a standalone exe configuration; only its appSettings
                // section is merged, and connection strings in it are ignored.
                Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                var configSection = (AppSettingsSection)config.GetSection(@"appSettings");
                foreach (KeyValueConfigurationElement element in configSection.Settings)
                {
                    // A key already carrying the prefix (case-sensitive check) is stored as is, so
                    // "Sales-Url" in Sales.config does not become "Sales-Sales-Url".
                    if (!string.IsNullOrEmpty(KeyPrePend) && (!element.Key.StartsWith(KeyPrePend)))
                        ConfigurationManager.AppSettings.Set(KeyPrePend + element.Key, element.Value);
                    else
                        ConfigurationManager.AppSettings.Set(element.Key, element.Value);
                }
            }
        }


        #endregion Private Methods
        #region Public Methods
        /// <summary>
        /// Sets the my team project config info: Name, Volume, and Path.
        /// </summary>
        /// <param name="projConfig">The team proj config.</param>
        public static void SetTeamProjectConfig(TeamProjectConfig projConfig)
        {
            // Environment variables are named "{project}.{key}", so several projects can keep
            // separate volume and path values in one process.
            var EnvKeyVolume = projConfig.Name + "." + ConfigKeys.TeamProjectVolume;
            var EnvKeyPath = projConfig.Name + "." + ConfigKeys.TeamProjectPath;
            ConfigurationManager.AppSettings.Set(ConfigKeys.TeamProjectName, projConfig.Name);
            System.Environment.SetEnvironmentVariable(EnvKeyVolume, projConfig.Volume);
            System.Environment.SetEnvironmentVariable(EnvKeyPath, projConfig.Path);
        }

        /// <summary>
        /// Gets the team project config: Name, Volume, and Path.
        /// </summary>
        /// <returns></returns>
        public static TeamProjectConfig GetTeamProjectConfig()
        {
            var returnConfig = new TeamProjectConfig();
            returnConfig.Name = ConfigurationManager.AppSettings.Get(ConfigKeys.TeamProjectName);
            // If no project name is set, Name is null and the variable names start with ".", so
            // Volume and Path are usually null.
            returnConfig.Volume = System.Environment.GetEnvironmentVariable(returnConfig.Name + "." + ConfigKeys.TeamProjectVolume);
            returnConfig.Path = System.Environment.GetEnvironmentVariable(returnConfig.Name + "." + ConfigKeys.TeamProjectPath);
            return returnConfig;
        }

        /// <summary>
        /// Gets the name of the current process executable name.
        /// </summary>
        /// <returns>ex. PowerShell.EXE</returns>
        public static string GetCurrentProcessName()
        {
            return Process.GetCurrentProcess().ProcessName;
        }

        /// <summary>
        /// Gets the name of the current process executable name sans extension.
        /// </summary>
        /// <returns>ex. PowerShell</returns>
        public static string GetCurrentProcessNameTrunc()
        {
            var procName = Process.GetCurrentProcess().ProcessName;
            if (procName.IndexOf(".") > -1)
                return procName.Substring(0, procName.IndexOf("."));
            return procName;
        }

        /// <summary>
        /// Return a process environment variable by config key
        /// </summary>
        /// <param name="key">Key Name for Variable Value</param>
        /// <returns></returns>
        public static string GetAppConfigEnvVar(string key)
        {
            // The key is resolved through app settings first; the setting's value is the name of
            // the environment variable. An unresolved key yields an empty name.
            return System.Environment.GetEnvironmentVariable(GetAppSetting(key));
        }


        /// <summary>
        /// Sets a process environment variable.
        /// </summary>
        /// <param name="key">Key Name for Variable Value</param>
        /// <param name="val">Variable Value</param>
        public static void SetAppConfigEnvVar(string key, string val)
        {
            System.Environment.SetEnvironmentVariable(GetAppSetting(key), val);
        }

        /// <summary>
        /// Gets the current Team Project name.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ProjectConfigException">Throws if config item not found</exception>
        public static string GetTeamProjectName()
        {
            string returnValue = ConfigurationManager.AppSettings.Get(ConfigKeys.TeamProjectName);
            if (string.IsNullOrEmpty(returnValue))
                throw new ProjectConfigException(string.Format(@"{0}: {1} - ",
                                                               ConfigKeys.TeamProjectName,
                                                               @" not found in app.config AppSettings"));
            return returnValue;
        }

        /// <summary>
        /// Gets the current Team Project Volume
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ProjectConfigException">Throws if config item not found</exception>
        public static string GetTeamProjectVolume()
        {
            if(string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable(GetTeamProjectName() + "." + ConfigKeys.TeamProjectVolume)))
                throw new ProjectConfigException(ConfigKeys.TeamProjectVolume + @" not defined in process Environment Variables");
            // Reads the variable a second time; a concurrent change between the check and this
            // read is not guarded by the lock.
            return System.Environment.GetEnvironmentVariable(GetTeamProjectName() + "." + ConfigKeys.TeamProjectVolume);
        }
        /// <summary>
        /// Sets the Team Project Volume
        /// </summary>
        public static void SetTeamProjectVolume()
        {
            // Assumes a drive-letter base directory: "C:\Proj\bin\" gives volume "C:". For a UNC
            // base directory this yields "\\".
            string volume = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName.Substring(0, 2);
            System.Environment.SetEnvironmentVariable(GetTeamProjectName() + "." + ConfigKeys.TeamProjectVolume, volume);
        }
        /// <summary>
        /// Gets the current Team Project Path
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ProjectConfigException">Throws if config item not found</exception>
        public static string GetTeamProjectPath()
        {
            if (string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable(GetTeamProjectName() + "." + ConfigKeys.TeamProjectPath)))
                throw new ProjectConfigException(ConfigKeys.TeamProjectPath + @" not defined in process Environment Variables");
            return System.Environment.GetEnvironmentVariable(GetTeamProjectName() + "." + ConfigKeys.TeamProjectPath);
        }

        /// <summary>
        /// Sets the Team Project Path
        /// </summary>
        public static void SetTeamProjectPath()
        {
            // Takes everything after the first two characters, e.g. "\Proj\bin\", so volume + path
            // rebuilds the full base directory.
            string path = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName.Substring(2);
            System.Environment.SetEnvironmentVariable(GetTeamProjectName() + "." + ConfigKeys.TeamProjectPath, path);
        }

        /// <summary>
        /// Gets the current Team Project Path
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ProjectConfigException">Throws if config item not found</exception>
        public static string GetTeamProjectFullPath()
        {
            // Throws ProjectConfigException if either variable is unset or blank.
            return GetTeamProjectVolume() + GetTeamProjectPath();
        }

        /// <summary>
        /// Gets the current Team Project UNCPath
        /// </summary>
        /// <returns></returns>
        /// <exception cref="ProjectConfigException">Throws if config item not found</exception>
        public static string GetTeamProjectUNCPath()
        {
            return @"\\" + System.Environment.MachineName + Path.DirectorySeparatorChar + GetTeamProjectName() +
                   Path.DirectorySeparatorChar;
        }
        /// <summary>
        /// Gets the value in the config file for the given key.  Will auto-append a "{ENVIRONMENT}" suffix to the key if specified in the "CurrentEnvironment" Key in the config file.
        /// </summary>
        /// <param name="key">The Key</param>
        /// <returns></returns>
        public static string GetAppSetting(string key)
        {
            return GetAppSetting(key, GetCurrentEnvironment());
        }

        /// <summary>
        /// Gets the value this config file for the give key.  Will auto-append the "{Environment}" suffix if specified.
        /// </summary>
        /// <param name="key">The Key</param>
        /// <param name="currentEnvironment">The Current Environment</param>
        /// <returns></returns> 
        public static string GetAppSetting(string key, string currentEnvironment)
        {
            lock (_lockThis)
            {
                // With no current environment the key becomes "key-" (null formats as empty),
                // which normally misses and falls back to the plain key.
                var appKey = String.Format(@"{0}-{1}", key, currentEnvironment);
                var value = ConfigurationManager.AppSettings.Get(appKey);
                // An environment-specific entry that exists but is empty also falls back to the
                // plain key.
                if (string.IsNullOrEmpty(value))
                    value = ConfigurationManager.AppSettings.Get(key);
                // Never returns null: a missing key yields an empty string.
                if (value == null)
                    value = String.Empty;
                return value;
            }
        }

        /// <summary>
        /// Get a Domain Config Setting
        /// </summary>
        /// <param name="key">The Key</param>
        /// <returns></returns>
        public static string GetDomainSetting(string key)
        {
            return GetDomainSetting(key, string.Empty);
        }

        /// <summary>
        /// Get a Domain Config Setting by Domain name
        /// </summary>
        /// <param name="key">The Key</param>
        /// <param name="domain">Name of the Domain Key</param>
        /// <returns></returns>
        /// <remarks>If Domain passed in, then value will have a KeyPreFix of "Domain-", else no prefix.
        /// If Domain does not resolve to a value, then normal lookup of GetAppSetting is performed 
        /// </remarks>
        public static string GetDomainSetting(string key, string domain)
        {
            lock (_lockThis)
            {
                // With the default empty domain the key becomes "-key"; otherwise "Sales-key",
                // matching how domain files were prefixed on load.
                var appKey = String.Format(@"{0}-{1}",
                                           domain,
                                           key);
                // Each lookup also tries the environment suffix, so the search order is
                // "domain-key-env", "domain-key", "key-env", then "key".
                var value = GetAppSetting(appKey);
                if (string.IsNullOrEmpty(value))
                    value = GetAppSetting(key);
                // GetAppSetting already returns non-null, so this only keeps the empty-string
                // contract explicit.
                if (value == null)
                    value = String.Empty;
                return value;
            }
        }

        /// <summary>
        /// Gets the current environment.
        /// </summary>
        /// <returns>Returns the "CurrentEnvironment" setting, or null if not set</returns>
        public static string GetCurrentEnvironment()
        {
            // Null when unset; callers then build keys ending in "-" that fall through to the
            // plain key.
            return ConfigurationManager.AppSettings.Get(ConfigKeys.CurrentEnvironment);
        }

        /// <summary>
        /// Gets a connection string from the ConfigUtil.
        /// </summary>
        /// <param name="key">The Key</param>
        /// <returns></returns>
        public static string GetConnectionString(string key)
        {
            return GetConnectionString(key, GetCurrentEnvironment());
        }

        /// <summary>
        /// Gets a connection for the environment.
        /// </summary>
        /// <param name="key">The Key</param>
        /// <param name="environment">Environment Specific</param>
        /// <returns></returns>
        public static string GetConnectionString(string key, string environment)
        {
            string returnValue = null;

            var connectKey = string.Format(@"{0}-{1}",
                                           key,
                                           environment);
            // Connection strings come only from the main application config, since merged files
            // contribute app settings only.
            var connectionString = ConfigurationManager.ConnectionStrings[connectKey];
            if (connectionString != null)
                returnValue = ConfigurationManager.ConnectionStrings[connectKey].ConnectionString;
            // An empty environment-specific connection string falls back to the plain key, as app
            // settings do.
            if (string.IsNullOrEmpty(returnValue))
            {
                var keyConn = ConfigurationManager.ConnectionStrings[key];
                if (keyConn != null)
                    returnValue = ConfigurationManager.ConnectionStrings[key].ConnectionString;
            }

            // Returns empty rather than null when neither name is defined.
            if (returnValue == null)
                returnValue = string.Empty;

            return returnValue;
        }
        #endregion Public Methods
    }


    /// <summary>
    /// Value type; Volume is the drive part (e.g. "C:") and Path the remainder, kept in process
    /// environment variables rather than settings.
    /// </summary>
    public struct TeamProjectConfig
    {
        public string Name;
        public string Volume;
        public string Path;
    }
}
