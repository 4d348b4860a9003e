namespace BravaRex.HardwareServices.SystemSimulator
{
    public class RawAtaDrive
    {
                string driveModel;
        public string DriveModel 
        {
                       get { return driveModel; } 
                       set { driveModel = value; } 
        }

        string serialNum;
        public string SerialNum
        {
            get { return serialNum; }
            set { serialNum = value; }
        }

        string firmwareRev;
        public string FirmwareRev
        {
                       get { return firmwareRev; } 
                       set { firmwareRev = value; } 
        }

        int raidSetIndex = 0;
        public int RaidSetIndex
        {
            get { return raidSetIndex; }
            set { raidSetIndex = value; }
        }

        int raidSetType = 0;
        public int RaidSetType
        {
            get { return raidSetType; }
            set { raidSetType = value; }
        }

        /// <summary>
        /// Tracked apart from the RAID set fields, which default to zero whether or not the drive
        /// is raided.
        /// </summary>
        bool raided = false;
        public bool IsRaided
        {
            get { return raided; }
            set { raided = value; }
        }
    }

    /// <summary>
    /// Holds raw ATA input as hex text and keeps the parsed numbers beside it, so callers read them
    /// without parsing again.
    /// </summary>
    public class RawAtaInput
    {
        /// <summary>
        /// Gets or sets the serial number of the drive.
        /// </summary>
        /// <value>The serial num.</value>
        string serial;
        public string SerialNum
        {
            get { return serial; }
            set { serial = value; }
        }
 
        /// <summary>
        /// Gets or sets the value as a hex string.
        /// </summary>
        /// <value>The value.</value>
        string valueStr;
        public string Value
        {
            get { return valueStr; }
            set 
            {
                valueStr = value;
                // ActualValue is refreshed only here, so it stays in step with Value only when
                // Value is set; if parsing throws, valueStr has already taken the new text.
                ActualValue = HexConverter.ToULong(value);
            }
        }

        /// <summary>
        /// Gets or sets the feature code as a hex string.
        /// </summary>
        /// <value>The feature code.</value>
        string featureCode;
        public string FeatureCode
        {
            get { return featureCode; }
            set 
            { 
                featureCode = value;
                // The cast keeps only the low 16 bits of the parsed 32-bit value, so a code above
                // FFFF is truncated without error rather than rejected.
                ActualFeatureCode = (System.UInt16)HexConverter.ToUInt32(value);
            }
        }

        /// <summary>
        /// Gets the actual value as an unsigned long.
        /// </summary>
        /// <value>The actual value.</value>
        public ulong ActualValue 
        {
            get;
            // The private setter means the parsed value can change only through the Value setter.
            private set;
        }

        /// <summary>
        /// Gets the actual feature code as a 16 bit unsigned integer.
        /// </summary>
        /// <value>The actual feature code.</value>
        public System.UInt16 ActualFeatureCode
        {
            get;
            private set;
        }
    }
}
