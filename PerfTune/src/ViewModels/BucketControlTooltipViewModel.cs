/*
 * Wraps one tuning control as a tooltip model for a bucket of active-core counts. It exposes the
 * control's description, default, active and proposed values as read-through properties, plus a
 * name built from the bucket's core range. It subscribes to both the control and the parent bucket
 * in the constructor and re-raises their changes under its own property names. Because the values
 * are never copied, this relay is what lets bindings refresh.
 */
using Intel.Overclocking.SDK.Profile;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using System.ComponentModel;

namespace PerfTune.ViewModels
{
    public class BucketControlTooltipViewModel : INotifyPropertyChanged
    {
        #region fields
        TuningControl _control;
        BucketViewModel _parent;
        string _controlNamePrefix;
        string _coreTypeName;
        #endregion

        #region .ctor
        /// <summary>
        /// Needs a non-null control and parent, since it subscribes to both before deriving the
        /// initial name.
        /// </summary>
        public BucketControlTooltipViewModel(TuningControl control, BucketViewModel parent, string coreTypeName, string controlNamePrefix)
        {
            _control = control;
            _control.PropertyChanged += _control_PropertyChanged;
            _parent = parent;
            _parent.PropertyChanged += _parent_PropertyChanged;
            _controlNamePrefix = controlNamePrefix;
            _coreTypeName = coreTypeName;
            DeriveName();
        }
        #endregion

        #region event tripwires.
        /// <summary>
        /// Maps each relevant control property to this model's matching property and ignores other
        /// changes; a Name change re-derives the tooltip name.
        /// </summary>
        void _control_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case nameof(TuningControl.ProposedValue):
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProposedValue)));
                    break;
                case nameof(TuningControl.ActiveValue):
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveValue)));
                    break;
                case nameof(TuningControl.DefaultValue):
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DefaultValue)));
                    break;
                case nameof(TuningControl.Description):
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
                    break;
                case nameof(TuningControl.Name):
                    DeriveName();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only the bucket's core-count bounds affect the derived name.
        /// </summary>
        void _parent_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BucketViewModel.LowNumberActiveCores) || e.PropertyName == nameof(BucketViewModel.HighNumberActiveCores))
                DeriveName();
        }
        #endregion

        void DeriveName()
        {
            // A range gives a plural label: prefix Ratio, bounds 2 and 4 and type P give "Ratio
            // for 2-4 Active P Cores". Equal or inverted bounds give the singular "Ratio for 2
            // Active P Core", using the low bound.
            if (_parent.LowNumberActiveCores < _parent.HighNumberActiveCores)
                Name = string.Format("{0} for {1}-{2} Active {3} Cores", _controlNamePrefix, _parent.LowNumberActiveCores,_parent.HighNumberActiveCores, _coreTypeName);
            else
                Name = string.Format("{0} for {1} Active {2} Core", _controlNamePrefix, _parent.LowNumberActiveCores, _coreTypeName);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Declarers...

        string __Name;
        public string Name
        {
            get { return __Name; }
            set 
            {
                // Raises PropertyChanged only on an actual change, so repeated derivations with
                // the same bounds stay silent.
                if(__Name != value)
                {
                    __Name = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                }
            }
        }

        public string Description
        {
            get { return _control.Description; }
        }

        public TuningValue DefaultValue
        {
            get { return _control.DefaultValue; }
        }

        public TuningValue ActiveValue
        {
            get { return _control.ActiveValue; }
        }

        public TuningValue ProposedValue
        {
            get { return _control.ProposedValue; }
        }
        #endregion
    }

}
