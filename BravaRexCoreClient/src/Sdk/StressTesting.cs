namespace Intel.Overclocking.SDK.StressTesting
{
    /// <summary>
    /// The stress tests a client can offer: the processor under load with ever wider instructions,
    /// or the memory.
    /// </summary>
    public enum StressTestType
    {
        TurboBoostMax,
        TurboBoostAvx,
        TurboBoostAvx2,
        TurboBoostAvx512,
        TestMemory
    }
}
