using System.Collections.Generic;
using BepInEx.Bootstrap;
using FenroNor.Protocol;

namespace FenroNor.Mod;

/// <summary>
/// The other plug-ins BepInEx has loaded, as WKSR is told about them.
/// </summary>
internal static class ModList
{
    public static List<ModEntry> Loaded()
    {
        var mods = new List<ModEntry>();
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            if (info.Metadata.GUID == PluginInfo.Guid)
            {
                continue;
            }
            mods.Add(new ModEntry { Id = info.Metadata.GUID, Name = info.Metadata.Name, Version = info.Metadata.Version.ToString() });
        }
        return mods;
    }
}
