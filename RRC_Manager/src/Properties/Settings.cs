namespace _RRC_Manager.Properties
{
    /// <summary>
    /// The program's settings; it has none yet.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
    }
}
