/*
 * Constant identity, display name and version string of the plugin.
 */
namespace FenroNor.Mod
{
  internal static class PluginInfo
  {
    public const string Guid = "com.fenronor.mod";
    public const string Name = "White Knuckle Race";
    public const string Version = "0.9.1";
  }
}
