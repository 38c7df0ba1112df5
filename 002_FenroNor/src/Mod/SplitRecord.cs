namespace FenroNor.Mod
{
  // One level reached during a run: where it sits in the run, which level and region, and when.
  internal sealed class SplitRecord
  {
    /// <summary>
    /// Index is the position within the run; Key is filled in later from Level and the visit count,
    /// not by whoever creates the record.
    /// </summary>
    public int Index;
    public string Key;
    public string Level;
    public string Region;
    public int TimeMs;
  }
}
