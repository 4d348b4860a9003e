/*
 * An empty marker interface for radio button view models; it declares no members.
 */
namespace PerfTune
{
    public interface IRadioButtonViewModel
    {
    }
}
