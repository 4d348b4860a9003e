/*
 * Declares a retried activation call and an IpfRegistryInjectionStatus value for its outcome.
 */
namespace BravaRex.HardwareServices
{
    public interface IIpfRegistryInjection
    {
        void ActivateXTURoleInIPF(int retries, int retryInterval);
        IpfRegistryInjectionStatus Status { get; }
    }
}
