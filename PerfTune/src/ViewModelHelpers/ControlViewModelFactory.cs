/*
 * Creates and caches one manual-tuning view model per tuning control, choosing the view model
 * class from the control's type. Cache entries are keyed by control Id plus control type, so
 * repeated requests for the same control return the same instance. The constructor subscribes to
 * the tuning manager's step-value event, and every such event empties the cache. Cached view
 * models that implement IDisposable are disposed first, so later requests build fresh ones.
 * Dispose only detaches that subscription.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.ViewModels;
using PerfTune.ViewModels.ManualTuning;

namespace PerfTune.ViewModelHelpers
{
    /// <summary>Factory for producing PerfTune VMs from PerfTune controls.</summary>
    public class ControlViewModelFactory : IControlViewModelFactory, IDisposable
    {
        private IInputManager inputManager;
        private IManualTuningManager manualTuningManager;
        private ProcessorFamily hostProcessorType;


        /// <summary>
        /// Composite cache key; the same Id under two control types yields two separate entries.
        /// </summary>
        private class ControlKey
        {
            public String Id { get; set; }
            public ControlType Type { get; set; }
        }

        private class ControlKeyComparer : IEqualityComparer<ControlKey>
        {
            public bool Equals(ControlKey x, ControlKey y)
            {
                return x.Id == y.Id && x.Type == y.Type;
            }

            public int GetHashCode(ControlKey obj)
            {
                // Because ?? binds looser than ^, a key with a non-null Id hashes to the Id's hash
                // alone, and a key with a null Id hashes to the type's hash. Equals still tells
                // apart same-Id keys of different types.
                return obj.Id?.GetHashCode() ?? 0 ^ obj.Type.GetHashCode();
            }
        }

        private Dictionary<ControlKey, ManualControlViewModelBase> cachedViewModels =
            new Dictionary<ControlKey, ManualControlViewModelBase>(new ControlKeyComparer());

        /// <summary>Instance constructor.</summary>
        public ControlViewModelFactory(IInputManager inputManager,
                                       IManualTuningManager manualTuningManager,
                                       ProcessorFamily hostProcessorType)
        {
            this.hostProcessorType = hostProcessorType;
            this.inputManager = inputManager;
            this.manualTuningManager = manualTuningManager;

            this.manualTuningManager.OnStepValueChanged += this.ManualTuningManager_OnStepValueChanged;
        }

        /// <summary>
        /// Runs on every step-value change, so each cached view model is dropped and rebuilt on its
        /// next request.
        /// </summary>
        private void ManualTuningManager_OnStepValueChanged(object sender, EventArgs e)
        {
            ClearCache();
        }

        /// <summary>Cleanup previously instantiated VMs.</summary>
        public void ClearCache()
        {
            // The as-cast yields null for view models that are not IDisposable, and the ?. skips
            // those. Only disposable entries are disposed before the whole dictionary is emptied.
            foreach (var item in this.cachedViewModels.Values.Select(x => x as IDisposable))
            {
                item?.Dispose();
            }
            this.cachedViewModels.Clear();
        }

        /// <summary>Will return an existing VM or create a new one newly.</summary>
        /// <param name="ctrl">Control to create a VM for.</param>
        /// <returns>The VM for the specified control.</returns>
        public ManualControlViewModelBase GetControlViewModel(PerfTuneCommon.DataClasses.TuningControl ctrl)
        {
            var key = new ControlKey() { Id = ctrl.Id, Type = ctrl.ControlType };
            // A control type with no matching case makes InstantiateViewModel return null. That
            // null is stored, so later calls return it from the cache without retrying.
            if (!this.cachedViewModels.TryGetValue(key, out var vm))
            {
                vm = InstantiateViewModel(ctrl);
                this.cachedViewModels[key] = vm;
            }
            return vm;
        }

        /// <summary>Instantiate a new VM based on the provided control.</summary>
        /// <param name="ctrl">Control to create a VM for.</param>
        /// <returns>A new instance of a VM, suitable for the specified control.</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private ManualControlViewModelBase InstantiateViewModel(PerfTuneCommon.DataClasses.TuningControl ctrl)
        {
            ManualControlViewModelBase ctrlVm = null;

            // Any type not listed falls through and leaves ctrlVm null. The Xmp view model is the
            // only one built without the control.
            switch (ctrl.ControlType)
            {
                case ControlType.YesNo:
                    ctrlVm = new OnOffControlViewModel(ctrl);
                    break;
                case ControlType.Range:
                    ctrlVm = new RangeControlViewModel(ctrl);
                    break;
                case ControlType.MemoryTiming:
                    ctrlVm = new MemoryTimingGridControlViewModel(ctrl);
                    break;
                case ControlType.RealTimeMemory:
                    ctrlVm = new RealTimeMemoryGridControlViewModel(ctrl);
                    break;
                case ControlType.DriveComposite:
                    ctrlVm = new DriveCompositeControlViewModel(ctrl);
                    break;
                case ControlType.ThreeWayToggle:
                    ctrlVm = new ThreeWayToggleControlViewModel(ctrl);
                    break;
                case ControlType.ActiveCoreTileGroup:
                    ctrlVm = new ActiveCoreTileGroupViewModel(ctrl);
                    break;
                case ControlType.PerCore:
                    ctrlVm = new PerCoreControlViewModel(ctrl);
                    break;
                case ControlType.Xmp:
                    ctrlVm = new XmpViewModel();
                    break;
                case ControlType.ThermalControl:
                    ctrlVm = new ThermalControlsViewModel(ctrl);
                    break;
            }

            return ctrlVm;
        }

        /// <summary>Implement <see cref="IDisposable"/>.</summary>
        public void Dispose()
        {
            // Only the event subscription is released; cached view models stay alive until
            // ClearCache runs.
            if (this.manualTuningManager != null)
            {
                this.manualTuningManager.OnStepValueChanged -= this.ManualTuningManager_OnStepValueChanged;
            }
            this.manualTuningManager = null;
        }
    }
}
