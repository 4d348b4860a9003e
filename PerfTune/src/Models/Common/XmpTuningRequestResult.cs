/*
 * Result of an XMP tuning request: whether it succeeded and a reason string, both settable.
 */
namespace PerfTune.Models.Common
{
  internal class XmpTuningRequestResult
  {
    public XmpTuningRequestResult(bool success, string reason)
    {
      this.Succeeded = success;
      this.Reason = reason;
    }

    public bool Succeeded { get; set; }

    public string Reason { get; set; }
  }
}
