namespace PerfTune.ViewModels.Modals
{
    /// <summary>
    /// The data context of the window that tells of undervolt protection when a voltage mode is
    /// proposed; the window shows only fixed text, so there is nothing to bind.
    /// </summary>
    public class VoltageModeProposeViewModel
    {
    }
}
