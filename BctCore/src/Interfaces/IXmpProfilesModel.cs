/*
 * Contract exposing XMP profile controls, an Initialize step and a text dump of the controls.
 */
using System.Collections.Generic;
using BctCore.DataStructures;

namespace BctCore.Interfaces
{
    public interface IXmpProfilesModel
    {
        List<XmpControl> XmpProfiles { get; }

        void Initialize();

        string DumpControls();
    }
}
