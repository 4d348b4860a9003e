using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers.Interfaces;
using PerfTune.Properties;
using PerfTuneCommon.DataClasses;

namespace PerfTune.Managers
{
    /// <summary>
    /// The PocketXTU manager for tuning.
    ///
    /// This class provides a wrapper for the standard IManualTuningManager for
    /// PocketXTU-specific functionality.
    /// </summary>
    public class PocketXtuTuningManager : IPocketXtuTuningManager
    {
        /// <summary>
        /// The control id PocketXTU uses for the turbo frequency.
        /// </summary>
        private const string TurboFrequencyControlId = "TurboFrequency";

        /// <summary>
        /// The ids of the turbo ratio controls.
        /// </summary>
        private static readonly string[] turboControlIds = new[]
        {
            29u.ToString(CultureInfo.InvariantCulture),
            30u.ToString(CultureInfo.InvariantCulture),
            31u.ToString(CultureInfo.InvariantCulture),
            32u.ToString(CultureInfo.InvariantCulture),
            42u.ToString(CultureInfo.InvariantCulture),
            43u.ToString(CultureInfo.InvariantCulture),
            63u.ToString(CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// A list of all known turbo ratios.
        /// </summary>
        private readonly List<TuningControl> turboRatioControls = new List<TuningControl>();

        /// <summary>
        /// Cached turbo frequency display object, based on the following ratios.
        /// </summary>
        private readonly TuningControl turboFrequencyDisplay;

        /// <summary>
        /// The manual tuning manager (from the UI layer).
        /// </summary>
        private readonly IManualTuningManager tuningManager;

        /// <summary>
        /// Initializes a new instance of the PocketXtuTuningManager class.
        /// </summary>
        /// <param name="tuningManager">The tuning manager from the UI layer.</param>
        public PocketXtuTuningManager(IManualTuningManager tuningManager)
        {
            Contract.Assert(tuningManager != null, "tuningManager must not be null");

            this.tuningManager = tuningManager;
            // Every active-state change in the underlying manager republishes the PocketXTU
            // control list.
            this.tuningManager.OnActiveStateChanged += OnActiveStateChanged;

            // Cache the list of all tuning controls.
            List<TuningControl> allControls = this.tuningManager.GetControls();

            // Locate the turbo ratios in the underlying list.
            foreach (var controlId in turboControlIds)
            {
                // Turbo ratio ids that this processor does not expose are skipped. The kept
                // controls stay in turboControlIds order.
                TuningControl control = allControls.FirstOrDefault(v => v.Id == controlId);
                if (control != null)
                {
                    turboRatioControls.Add(control);
                }
            }

            // Locate the Turbo Frequency Display in the underlying list.
            turboFrequencyDisplay = allControls.SingleOrDefault(v => v.Id == ((uint)ResourceId.TurboFrequencyDisplay).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A delegate for invoking a parameterless method.
        /// </summary>
        public delegate void MethodInvoker();

        /// <summary>
        /// The event handler used to forward tuning control updates.
        /// </summary>
        public event Action<IEnumerable<PocketTuningControl>> TuningControlsUpdated = delegate { };

        /// <summary>
        /// Gets the list of tuning controls available in PocketXTU.
        /// </summary>
        /// <returns>A list of tuning controls available in PocketXTU.</returns>
        public IEnumerable<PocketTuningControl> GetPocketTuningControls()
        {
            List<PocketTuningControl> controls = new List<PocketTuningControl>();

            // The single turbo control is offered only when at least one ratio and the display
            // control were found. Otherwise the list is empty.
            if (turboRatioControls.Count > 0 && turboFrequencyDisplay != null)
            {
                // Include only the turbo frequency, as expected by PocketXTU
                PocketTuningControl turboControl = new PocketTuningControl()
                {
                    ControlId = TurboFrequencyControlId,
                    Name = "Maximum Turbo Frequency",
                    Value = turboFrequencyDisplay.ActiveValue.Display
                };

                controls.Add(turboControl);
            }

            return controls;
        }

        /// <summary>
        /// Tunes a control.
        /// </summary>
        /// <param name="controlId">The id of the control to tune.</param>
        /// <param name="tuneSize">The number of tune increments to adjust the current value by.</param>
        [SuppressMessageAttribute("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "API exists in 3.5 SP1")]
        public void TuneControl(string controlId, int tuneSize)
        {
            Log.LogInformation("PocketXtuTuningManager - Tune Control - ID: {0}, Size: {1}", controlId, tuneSize);

            // Any other control id is logged and then ignored.
            if (controlId == TurboFrequencyControlId)
            {
                // Update the tuning proposal for each of the turbo controls.
                bool shouldApply = false;
                // Pending proposals are dropped first, so only the ratios shifted by this call are
                // applied.
                tuningManager.DiscardChanges();

                // Update all of the turbo ratios.
                foreach (var control in turboRatioControls)
                {
                    // Determine the tuned value.
                    int currentIndex = control.PossibleValues.IndexOf(control.ActiveValue);
                    // For example, with the active value at index 5 and tuneSize -2, the proposed
                    // value is the one at index 3.
                    int newIndex = currentIndex + tuneSize;
                    // A step past either end leaves that ratio unchanged while the others still
                    // move. This lets ratios near a limit drift apart by different numbers of
                    // steps.
                    if (newIndex >= 0 && newIndex < control.PossibleValues.Count)
                    {
                        bool changeProposed = tuningManager.ProposeChange(control, control.PossibleValues[newIndex]);
                        if (changeProposed)
                        {
                            // One accepted proposal is enough to trigger an apply for the whole
                            // set.
                            shouldApply = true;
                        }
                    }
                }

                // Apply the changes.                
                if (shouldApply && !tuningManager.RebootRequired)
                {
                    // Apply the change to the UI dispatcher.
                    Dispatcher thread = Dispatcher.FromThread(tuningManager.UIThread);
                    // BeginInvoke queues the apply on the UI thread and returns at once, so
                    // TuneControl finishes before the change takes effect. When a reboot is
                    // required, the proposals are left pending and nothing is applied.
                    thread.BeginInvoke(new ThreadStart(delegate()
                    {
                        tuningManager.ApplyChanges(false, false);
                    }));
                }
            }
        }

        /// <summary>
        /// The procedure to call when the underlying tuning manager has updated controls.
        /// </summary>
        private void OnActiveStateChanged()
        {
            // Forward the tuning controls updated event.
            TuningControlsUpdated(GetPocketTuningControls());
        }
    }
}
