/*
 * Contract exposing a list of driver records along with an Initialize method.
 */
using System.Collections.Generic;
using BctCore.DataStructures;

namespace BctCore.Interfaces
{
    using System.Collections.Generic;

    using BctCore.DataStructures;

    public interface IAcpiRecordsModel
    {
        List<DriverRecord> AcpiRecordList { get; }

        void Initialize();
    }
}
