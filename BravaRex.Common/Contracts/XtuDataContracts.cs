using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaRex.Common
{
    /// <summary>
    /// A monitor the server offers, with the range of its values.
    /// </summary>
    [DataContract]
    public class XtuMonitorData
    {
        [DataMember]
        public uint Id { get; set; }

        [DataMember]
        public decimal Minimum { get; set; }

        [DataMember]
        public decimal Maximum { get; set; }
    }

    /// <summary>
    /// A tuning control as the server reports it to clients.
    /// </summary>
    [DataContract]
    public class XtuTuningControl
    {
        [DataMember]
        public uint Id { get; set; }

        [DataMember]
        public decimal ActiveValue { get; set; }

        [DataMember]
        public decimal DefaultValue { get; set; }

        [DataMember]
        public decimal ProposedValue { get; set; }

        /// <summary>
        /// The value the control takes at the next boot when a change waits for a restart.
        /// </summary>
        [DataMember]
        public decimal BootValue { get; set; }

        [DataMember]
        public List<decimal> SupportedValues { get; set; }

        [DataMember]
        public bool RequiresReboot { get; set; }

        [DataMember]
        public bool ReadOnly { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        /// <summary>
        /// Set on the per-core ratio control of a core the processor favours.
        /// </summary>
        [DataMember]
        public bool IsFavoredCore { get; set; }
    }

    /// <summary>
    /// A value proposed for one control. A value type: the GUI reads a missing proposal as the
    /// default one, Id 0.
    /// </summary>
    [DataContract]
    public struct XtuTuningProposal
    {
        [DataMember]
        public uint Id { get; set; }

        [DataMember]
        public decimal Value { get; set; }
    }

    /// <summary>
    /// One control changed by a proposal or a discard: its value and state after the change.
    /// </summary>
    [DataContract]
    public class XtuTuningProposalResult
    {
        [DataMember]
        public uint Id { get; set; }

        [DataMember]
        public decimal Value { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool RebootRequired { get; set; }
    }

    /// <summary>
    /// A drive with tunable controls. Its per-drive control and monitor ids are ControlCode with
    /// the drive type bits set.
    /// </summary>
    [DataContract]
    public class CoreDrive
    {
        [DataMember]
        public uint ControlCode { get; set; }

        [DataMember]
        public string SerialNum { get; set; }
    }

    /// <summary>
    /// One memory module's XMP profile names by profile number, as the server's IXMPSlot gives
    /// them.
    /// </summary>
    [DataContract]
    public class XtuXmpSlot
    {
        [DataMember]
        public byte Index { get; set; }

        [DataMember]
        public DRAMType DRAMType { get; set; }

        [DataMember]
        public Dictionary<uint, string> XmpNames { get; set; }

        public Dictionary<uint, string> GetXmpNames()
        {
            return XmpNames;
        }
    }
}
