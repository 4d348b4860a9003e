/*
 * Contract exposing ATA items, an initialization step, and a drive-information string.
 */
using BctCore.DataStructures;
using System.Collections.Generic;

namespace BctCore.Interfaces
{
    public interface IAtaModel
    {
        List<AtaItem> AtaItems { get; }
        void Initialize();
        string ReadDriveInfo();
    }
}
