/*
 * Collects shared length limits, a default resolve timeout, a default namespace and property key
 * strings as compile-time constants. Because they are const, their values are copied into every
 * assembly that reads them, so changing one requires rebuilding those callers.
 */
namespace Intel.ApplicationPairing
{
    public static class Constants
    {
        public const int IapMaxInstanceNameLength = 63;
        public const int IapMaxApplicationProtocolLength = 13;
        public const int IapMaxPropertyNamespaceLength = 256;
        public const int IapMaxPropertyNameLength = 256;
        public const int IapMaxPropertyValueLength = 1024;
        public const int IapMaxUserNameLength = 1024;
        public const int IapMaxPasswordLength = 1024;

        public const int IapDefaultResolveTimeout = 30;
        public const string IapDefaultNamespace = "";

        public const string IapInstanceNameKey = "instanceName";
        public const string IapApplicationProtocolKey = "ApplicationProtocol";
        public const string IapIsDiscoveredKey = "isDiscovered";
        public const string IapServiceIdKey = "serviceId";
    }
}
