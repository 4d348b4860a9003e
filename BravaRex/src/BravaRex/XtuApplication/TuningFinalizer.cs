/*
 * Runs after a tuning attempt to add follow-up control changes. Only proposed changes whose result
 * reports success count. If any succeeded, the control with id 110 in the current state is set to
 * XtuHardwareConstants.EnergyEfficiencyDisable and returned as an extra change. Otherwise the
 * result is empty.
 */
using BravaRex.Common;
using BravaRex.HardwareAccess;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.XtuApplication
{
    class TuningFinalizer
    {
        public static IEnumerable<ProposableTuningControl> FinalizeTuning(IEnumerable<ProposableTuningControl> tuningState,
            IEnumerable<ProposableTuningControl> proposedChanges,
            TuningResult tuningResult,
            IPlatformInformation platformInformation)
        {
            var additionalControlsToChange = new List<ProposableTuningControl>();
            Log.LogInformation("Tuning finalization");

            // The cast throws if SpecificResult returns something that is not a boolean.
            var successfulChanges = proposedChanges.Where(x => (bool)tuningResult.SpecificResult(x.ControlId)).ToList();
            additionalControlsToChange.AddRange(DisableEnergyEfficiencyTurbo(tuningState, successfulChanges));

            Log.LogInformation("Completed Tuning finalization");
            return additionalControlsToChange;
        }

        private static IEnumerable<ProposableTuningControl> DisableEnergyEfficiencyTurbo(IEnumerable<ProposableTuningControl> tuningState,
            IEnumerable<ProposableTuningControl> proposedChanges)
        {
            var changesList = new List<ProposableTuningControl>();
            // Any single successful change is enough to add the extra control.
            if (proposedChanges.Any())
            {
                Log.LogInformation("adding EET");
                var enabling = tuningState.FirstOrDefault(x => x.ControlId == 110u);
                if (enabling != null)
                {
                    // This sets Proposed on the object inside tuningState itself, so the caller's
                    // state shows the change too.
                    enabling.Proposed = XtuHardwareConstants.EnergyEfficiencyDisable;
                    changesList.Add(enabling);
                }
            }
            return changesList;
        }
    }
}
