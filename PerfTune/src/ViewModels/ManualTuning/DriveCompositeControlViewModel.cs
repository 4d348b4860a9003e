/*
 * Builds the view model for one drive in the manual tuning view. It finds the drive whose serial
 * number equals the control's Name and composes a display name from the drive's model, serial and
 * RAID set. It then wraps that drive's own SSD tuning controls as child range, three-way toggle or
 * on/off view models in DriveRangeSubControls.
 */
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PerfTune.ViewModels.ManualTuning
{
    public class DriveCompositeControlViewModel : ManualControlViewModelBase
    {
        private Drive drive;

        public DriveCompositeControlViewModel(TuningControl ctrl)
        {
            tuningControl = ctrl;
            ControlType = Intel.Overclocking.SDK.Profile.ControlType.DriveComposite;
            IManualTuningManager mgr = IoC.Resolve<IManualTuningManager>();
            // A matching drive is required; with none, drive is null and the IsRaided check
            // throws.
            drive = mgr.Drives.FirstOrDefault(p => p.SerialNum.Equals(ctrl.Name));
            if (drive.IsRaided == false)
            {
                DriveName = drive.DriveModel + "  :  " + drive.SerialNum;
            }
            else
            {
                // For model M, serial S, set 2 and RAID type 1 this yields "M  :  S   (Set 2, RAID
                // 1)". A negative RAID type closes it as "M  :  S   (Set 2)".
                DriveName = drive.DriveModel + "  :  " + drive.SerialNum + "   (Set " + drive.RaidSetIndex.ToString();
                DriveName = DriveName + (drive.RaidSetType < 0 ? ")" : (", RAID " + drive.RaidSetType.ToString() + ")"));
            }

            var controls = mgr.GetControls();
            List<TuningControl> currentDriveCtrls = controls.Where(p => p.PrimaryCategory.Equals("SSD")).Where(p =>
                p.ControlType.Equals(Intel.Overclocking.SDK.Profile.ControlType.DriveRange) ||
                p.ControlType.Equals(Intel.Overclocking.SDK.Profile.ControlType.DriveThreeWayToggle) ||
                p.ControlType.Equals(Intel.Overclocking.SDK.Profile.ControlType.DriveYesNo)).ToList();

            // Ids are parsed as unsigned numbers, so a non-numeric Id throws. A sub-control needs
            // a nonzero nibble in bits 24 to 27, and the rest of its Id must equal the drive's
            // ControlCode. For example, 0x03001234 masks to 0x00001234 and matches ControlCode
            // 0x1234.
            List<TuningControl> driveSubControls = currentDriveCtrls.Where(p => (Convert.ToUInt32(p.Id) & 0x0F000000) != 0).Where(p => (Convert.ToUInt32(p.Id) & 0xF0FFFFFF) == drive.ControlCode).ToList();
            DriveRangeSubControls = new List<ManualControlViewModelBase>();
            foreach (var item in driveSubControls)
            {
                switch (item.ControlType)
                {
                    case Intel.Overclocking.SDK.Profile.ControlType.DriveRange:
                        DriveRangeSubControls.Add(new RangeControlViewModel(item));
                        break;
                    case Intel.Overclocking.SDK.Profile.ControlType.DriveThreeWayToggle:
                        DriveRangeSubControls.Add(new ThreeWayToggleControlViewModel(item));
                        break;
                    case Intel.Overclocking.SDK.Profile.ControlType.DriveYesNo:
                        DriveRangeSubControls.Add(new OnOffControlViewModel(item));
                        break;
                }
            }
        }

        public List<ManualControlViewModelBase> DriveRangeSubControls { get; set; }

        public string DriveName { get; set; }

        protected override void DiscardChanges()
        {
        }
    }
}
