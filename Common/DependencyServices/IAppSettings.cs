namespace Common.DependencyServices
{
    /// <summary>
    /// Key/value settings kept by the platform across app starts. A null string removes the key.
    /// </summary>
    public interface IAppSettings
    {
        bool GetBool(string key, bool defaultValue);
        void SetBool(string key, bool value);
        string GetString(string key, string defaultValue);
        void SetString(string key, string value);
    }
}
