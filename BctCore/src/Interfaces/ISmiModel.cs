/*
 * Contract for SMI items and records: preview the write bytes, write changes or single id/value
 * requests, and refresh current values as an id-to-value map.
 */
using BctCore.DataStructures;
using System.Collections.Generic;

namespace BctCore.Interfaces
{
    public interface ISmiModel
    {
        List<SmiItem> SmiItems { get; }

        List<SmiRecord> SmiRecords { get; }

        byte[] GetWritePreview();

        void WriteChanges();

        /// <summary>
        /// Write ad-hoc SMI requests
        /// </summary>
        void WriteDirectChange(uint id, uint value);

        Dictionary<uint, uint> RefreshValues();
    }
}
