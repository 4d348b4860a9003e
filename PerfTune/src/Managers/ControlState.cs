/*
 * Plain settable record: a control id, two override names and a sort order.
 */
namespace PerfTune.Managers
{
  public class ControlState
  {
    public string Id { get; set; }

    public string OverrideDisplayName { get; set; }

    public int SortOrder { get; set; }

    public string OverrideDapName { get; set; }
  }
}
