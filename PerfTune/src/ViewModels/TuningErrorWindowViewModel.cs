/*
 * Builds the content for a tuning error window from a tuning result. The list holds one entry per
 * failed control that the manual tuning manager can resolve, sorted by the control's sort order.
 * The summary message names the operation and, for older errors, when it happened. When no
 * individual control failed but the general result code did, that code's name becomes the reason
 * instead. IndividualErrorViewModel carries a control's name, its error name, and extra help text
 * for a few known combinations of control and error code.
 */
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PerfTune.ViewModels
{
    public class TuningErrorWindowViewModel
    {
        public TuningErrorWindowViewModel()
        {

        }

        /// <summary>
        /// Only codes whose control id is known to the tuning manager can appear in the list. With
        /// no listed failure and a successful general code, ErrorMessage and ErrorHelp stay null.
        /// </summary>
        public TuningErrorWindowViewModel(BravaRex.Common.TuningError error)
        {
            {
                var tuningManager = BravaRex.Common.IoC.Resolve<IManualTuningManager>();
                
                Dictionary<uint, TuningControl> failedControls = new Dictionary<uint, TuningControl>();
                // Every code is looked up here, successful or not. Codes whose id maps to no known
                // control are skipped, and that is what keeps them out of ErrorList.
                foreach (var errPair in error.Result.AllCodes)
                {
                    var control = tuningManager.GetTuningControlForControlId(errPair.Key);
                    if (control != null)
                    {
                        failedControls.Add(errPair.Key, control);
                    }
                }

                this.ErrorTitle = "Tuning Error";
                // This query is deferred, so each later Count, Any or enumeration by the view runs
                // it again and creates new IndividualErrorViewModel objects.
                this.ErrorList = error.Result.AllCodes
                    .Where(x => !x.Value.IsSuccess() && failedControls.ContainsKey(x.Key)) //only want failed and available controls.
                    .Select(x => new IndividualErrorViewModel(x.Value, failedControls[x.Key], error.ProfileName));
            }

            // Either condition is enough: individual failures alongside a successful general code
            // still produce a message.
            if (this.ErrorList.Count() > 0 || !error.Result.GeneralCode.IsSuccess())
            {
                this.ErrorList = this.ErrorList.OrderBy(x => x.SortOrder);
                this.ErrorMessage = "An error occurred while " + error.Operation.ToActionDescription(error.ProfileName);

                // Errors more than a minute old get a time appended. One from an earlier day uses
                // the general date-and-short-time format, and one from today shows only the short
                // time. The exact text follows the current culture.
                if (DateTime.Now - error.Timestamp > TimeSpan.FromMinutes(1))
                {
                    if (DateTime.Now.Date != error.Timestamp.Date)
                        this.ErrorMessage += string.Format(" at {0:g}", error.Timestamp);
                    else
                        this.ErrorMessage += string.Format(" at {0:t}", error.Timestamp);
                }

                this.ErrorMessage += ".";

                //there were no individual error, so lets use the general code.
                if (!this.ErrorList.Any())
                {
                    // Only the general code's name is used here. ErrorHelp becomes empty on this
                    // path, while the other paths leave it null.
                    this.ErrorMessage += " Reason: " + error.Result.GeneralCode.ToErrorName();
                    this.ErrorHelp = string.Empty;
                }
            }
        }

        public string ErrorTitle { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorHelp { get; set; }
        public IEnumerable<IndividualErrorViewModel> ErrorList { get; set; }
    }

    /// <summary>
    /// One row of the error list. SortOrder is copied from the control so the window view model can
    /// order the rows.
    /// </summary>
    public class IndividualErrorViewModel
    {
        public string ControlName { get; set; }
        public string ErrorName { get; set; }
        public string HelpText { get; set; }
        public string ControlId { get; set; }
        public int SortOrder { get; set; }

        public IndividualErrorViewModel(BravaRex.Common.TuningErrorCode errorCode, TuningControl control, string profileName)
        {
            this.ControlId = control.Id;
            this.ControlName = control.Name;
            this.ErrorName = errorCode.ToErrorName();
            this.HelpText = ResolveErrorText(errorCode, control, profileName);
            this.SortOrder = control.SortOrder;
        }

        /// <summary>
        /// The first matching case wins, and an empty string means there is no extra help. The
        /// null-conditional check lets a null profile name fall through to the later cases.
        /// </summary>
        private string ResolveErrorText(BravaRex.Common.TuningErrorCode errorCode, TuningControl control, string profileName)
        {
            string errorText = "";

            //If a control is undervolt protected and default profile was selected and an error occurred, show extra help (since it could just be profile mismatch) 
            //OR show control specific messages
            if (control.IsUndervoltProtected && errorCode == BravaRex.Common.TuningErrorCode.UndervoltProtectionEnabled && profileName?.Equals("Default") == true)
            {
                errorText = "Default values can become invalid with Undervolt Protection enabled, if the value has been changed in BIOS or a reboot has occurred since the value was changed.";
            }
            else if (errorCode == BravaRex.Common.TuningErrorCode.DifferentValuePerCore && BravaRex.Common.ControlIdHelper.IsPercoreVoltageControl(Convert.ToUInt32(control.Id)))
            {
                errorText = "In Adaptive mode, unable to set requested voltage at this frequency. Switch to Static mode or raise the core ratio for the relevant core to achieve desired voltage";
            }
            else if (errorCode == BravaRex.Common.TuningErrorCode.ValueOutOfRange && control.Id == 32006u.ToString())
            {
                errorText = "Sometimes this error will occur because TccOffset is locked in BIOS. Please check with your board manufacturer for more information on unlocking TccOffset.";
            }

            return errorText;
        }
    }
}
