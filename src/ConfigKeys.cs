namespace AlviNor.Util.Config
{
    /// <summary>
    /// Names of the app.config AppSettings keys that ConfigOps reads and writes.
    /// </summary>
    public static class ConfigKeys
    {
        #region Public Fields

        public const string TeamProjectName = @"TeamProjectName";
        public const string TeamProjectConfigFile = @"TeamProjectConfigFile";
        public const string TeamProjectVolume = @"TeamProjectVolume";
        public const string TeamProjectPath = @"TeamProjectPath";
        public const string CurrentEnvironment = @"CurrentEnvironment";

        #endregion Public Fields
    }
}
