/*
 * Declares a class with only an empty parameterless constructor. Its attribute suppresses the rule
 * about disposable fields, citing an application-long lifetime.
 */
namespace BravaRex.Core.Client
{
    using BravaRex.Common;
    using PerfTuneCommon;
    using System.Diagnostics.CodeAnalysis;
    using XtuCoreClient;

    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Lifetime of this connection is for the entire application")]
    public class EvritraUtilConfigConnection
    {
        public EvritraUtilConfigConnection()
        {

        }
    }
}
