namespace PerfTune.ViewModels
{
    using System.Diagnostics.CodeAnalysis;

    #region Using Directives

    using System;
    using System.Windows.Threading;

    using BravaRex.Common;

    #endregion Using Directives

    #region WpfDispatcher

    /// <summary>
    /// Implementation of IViewModelDispatcher wrapping a WPF dispatcher
    /// </summary>
    public class WpfDispatcher : IViewModelDispatcher
    {
        #region Private Members

        /// <summary>
        /// Instance of the WPF dispatcher
        /// </summary>
        private Dispatcher dispatcher;

        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the WpfDispatcher class
        /// </summary>
        /// <param name="dispatch">Target dispatcher</param>
        public WpfDispatcher(Dispatcher dispatch)
        {
            // The wrapper holds no fallback, so every later BeginInvoke depends on a dispatcher
            // being passed in here.
            Contract.Assert((dispatch != null), "Dispatcher cannot be null");

            this.dispatcher = dispatch;
        }

        #endregion Constructors

        #region Implemenation of IViewModelDispatcher

        /// <summary>
        /// Wrapper around WPF dispatcher BeginInvoke
        /// </summary>
        /// <param name="method">Target method to invoke</param>
        /// <param name="args">Arguments for target method</param>
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Windows.Threading.DispatcherPriority,System.Object[])", Justification = "Not an issue with 3.5 SP1")]
        public void BeginInvoke(System.Delegate method, params object[] args)
        {
            // This queues the call at Normal priority and returns before it runs, so callers must
            // not rely on its effects right after the call. The delegate runs on the dispatcher's
            // thread with args passed positionally.
            this.dispatcher.BeginInvoke(method, DispatcherPriority.Normal, args);
        }

        #endregion Implemenation of IViewModelDispatcher
    }

    #endregion WpfDispatcher
}
