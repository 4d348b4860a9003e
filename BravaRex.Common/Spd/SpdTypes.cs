using System.Collections.Generic;

namespace BravaRex.Common
{
    /// <summary>
    /// The DRAM generation of a memory module.
    /// </summary>
    public enum DRAMType
    {
        DDR,
        DDR4,
        DDR5,
        Unknown
    }

    /// <summary>
    /// SPD revision: the upper nibble of SPD byte 1 is Major, the lower Minor.
    /// </summary>
    public class SpdVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
    }

    /// <summary>
    /// One memory slot's module, as its SPD describes it.
    /// </summary>
    public interface ISPDSlot
    {
        byte Index { get; }
        SpdVersion SpdVersion { get; }
        string DRAMTypeName { get; }
        DRAMType DRAMType { get; }
        double SizeGb { get; }
        string ModuleManufacturer { get; }
        int WeekManufactured { get; }
        int YearManufactured { get; }
        string SerialNumber { get; }
        string PartNumber { get; }
        string DRAMManufacturer { get; }
        string DRAMStepping { get; }
    }

    /// <summary>
    /// One memory slot's XMP data: its profiles and the limits they are checked against.
    /// </summary>
    public interface IXMPSlot
    {
        byte Index { get; }
        DRAMType DRAMType { get; }
        int XMPRevision { get; }
        int MinFrequency { get; }
        IEnumerable<double> SupportedCLValues { get; }
        IEnumerable<IXmpProfile> XmpProfiles { get; }
        Dictionary<uint, string> GetXmpNames();
    }

    /// <summary>
    /// One XMP profile of a module: its values, edits to them, and writing it back.
    /// </summary>
    public interface IXmpProfile
    {
        uint Index { get; }
        string Name { get; }
        uint Slot { get; }
        bool TryGetValue(ControlIdHelper.XmpControls valueType, out decimal value);
        bool SetValue(ControlIdHelper.XmpControls valueType, decimal value);
        bool IsProposedValueValid(ControlIdHelper.XmpControls valueType, decimal value, decimal speed);
        bool IsControlSupportedByXMPRevision(int xmpRevision, ControlIdHelper.XmpControls xmpControl);
        bool WriteXMPProfile();
    }
}
