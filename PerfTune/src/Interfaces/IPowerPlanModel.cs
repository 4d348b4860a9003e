/*
 * An empty marker interface; it declares no members to implement.
 */
namespace PerfTune
{
    public interface IPowerPlanModel
    {
    }
}
