/*
 * Holds one static retry flag shared by all callers, on by default, toggled by EnableRetries and
 * DisableRetries and read through DoRetries.
 */
namespace BravaRex.HardwareServices
{
    public static class TimeoutController
    {
        /// <summary>
        /// Starts true, so retries stay enabled until DisableRetries is called.
        /// </summary>
        private static bool _doRetries = true;

        public static void EnableRetries()
        {
            _doRetries = true;
        }

        public static void DisableRetries()
        {
            _doRetries = false;
        }

        public static bool DoRetries { get => _doRetries; }
    }
}
