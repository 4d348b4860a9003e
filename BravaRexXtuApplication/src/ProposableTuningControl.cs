/*
 * Extends TuningControlData with a proposed value and an enabled flag, both settable after
 * construction.
 */
using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    public class ProposableTuningControl : TuningControlData
    {
        public ProposableTuningControl()
        {

        }

        public decimal Proposed { get; set; }

        public bool Enabled { get; set; }
    }
}
