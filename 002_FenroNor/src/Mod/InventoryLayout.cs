namespace FenroNor.Mod;

/// <summary>
/// Called every frame by the race controller. Nothing in the mod says what it lays out, so it
/// changes nothing.
/// </summary>
internal static class InventoryLayout
{
    public static void Update()
    {
    }
}
