/*
 * Collects ATA drive data through an IAtaAccess, which is either passed to the constructor or
 * resolved from IoC in Initialize. Initialize fills AtaItems with one summary item per drive,
 * followed by one item for each selected field read from that drive. ReadDriveInfo builds a text
 * report from two tables: a drive header table and a command table with one row per drive per
 * field. ReadDriveInfo uses the access object directly, so it must run after Initialize when the
 * parameterless constructor was used.
 */
namespace BctCore.Models
{
    using System;
    using System.Collections.Generic;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;
    using Microsoft.Practices.Unity;

    /// <summary>
    /// Manage the ATA controls available
    /// </summary>
    public class AtaModel : IAtaModel
    {
        /// <summary>
        /// Holds a record for reporting drive data
        /// </summary>
        public class DriveData
        {
            /// <summary>
            /// Gets or sets the serial number
            /// </summary>
            public string SerialNum { set; get; }

            /// <summary>
            /// Gets or sets the drive model
            /// </summary>
            public string DriveModel { set; get; }

            /// <summary>
            /// Gets or sets the firmware revision
            /// </summary>
            public string FirmwareRev { set; get; }
        }

        /// <summary>
        /// Holds a record for reporting drive data
        /// </summary>
        public class DriveCommandData
        {
            /// <summary>
            /// Gets or sets the serial number
            /// </summary>
            public string SerialNum { set; get; }

            /// <summary>
            /// Gets or sets the feature code
            /// </summary>
            public string FeatureCode { set; get; }

            /// <summary>
            /// Gets or sets the value
            /// </summary>
            public string Value { set; get; }
        }

        /// <summary>
        /// Our ATA Drives
        /// </summary>
        private IAtaAccess ataAccess;

        /// <summary>
        /// Initializes a new instance of the <see cref="AtaModel"/> class.
        /// </summary>
        public AtaModel()
        {
            // The access object stays null here and is only resolved in Initialize.
            this.AtaItems = new List<AtaItem>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AtaModel"/> class.
        /// </summary>
        /// <param name="ataAccess"> The ATA Access</param>
        public AtaModel(IAtaAccess ataAccess)
        {
            this.AtaItems = new List<AtaItem>();
            this.ataAccess = ataAccess;
        }

        #region IAtaModelEntry Members

        /// <summary>
        /// Gets the ATA data
        /// </summary>
        public List<AtaItem> AtaItems { get; private set; }

        #endregion

        /// <summary>
        /// Reads all drive info to a string.
        /// </summary>
        /// <returns>The drive info as a string.</returns>
        public string ReadDriveInfo()
        {
            string driveData = string.Empty;

            // Section markers in the report separate the two tables, so later tables can be found
            // by their headers.
            driveData += "[ATADRIVEDATA]\r\n";

            List<DriveData> driveHeaderInfo = new List<DriveData>();
            List<DriveCommandData> driveCommandData = new List<DriveCommandData>();

            foreach (IAtaDrive drive in this.ataAccess.Drives)
            {
                DriveData entry = new DriveData();
                entry.DriveModel = drive.DriveModel;
                entry.FirmwareRev = drive.FirmwareRev;
                entry.SerialNum = drive.SerialNum;
                driveHeaderInfo.Add(entry);

                // Every AtaFieldId member except Max becomes a row, whether or not the drive
                // supports it. For example, two drives and an enum of five members including Max
                // give eight command rows.
                foreach (AtaFieldId field in Enum.GetValues(typeof(AtaFieldId)))
                {
                    if (field == AtaFieldId.Max)
                    {
                        continue;
                    }

                    AtaFieldInfo info = this.ataAccess.GetFieldInfo(field);

                    // Hex formatting turns a read code of 255 into "0xFF", and the value read
                    // below uses the same format.
                    var cmdData = new DriveCommandData
                    {
                        SerialNum = drive.SerialNum,
                        FeatureCode = string.Format("0x{0:X}", info.SctReadCode)
                    };

                    // A failed field read is logged and leaves an empty Value, so the row is still
                    // reported and the loop goes on to the next field.
                    try
                    {
                        cmdData.Value = string.Format("0x{0:X}", this.ataAccess.ReadAtaField(drive, field));
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(ex, string.Format("Read for ATA field {0} failed for drive {1}", field.ToString(), drive.SerialNum));
                        cmdData.Value = string.Empty;
                    }

                    driveCommandData.Add(cmdData);
                }
            }

            driveData += TableReader<DriveData>.WriteItems(driveHeaderInfo);

            // A line holding "@" closes the header table before the command section starts.
            driveData += "\n@\n\n[ATACOMMANDDATA]\r\n";

            driveData += TableReader<DriveCommandData>.WriteItems(driveCommandData);

            return driveData;
        }

        /// <summary>
        /// Initializes ATA info.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Resolving only when null keeps an access object that was supplied through the second
            // constructor.
            if (this.ataAccess == null)
            {
                this.ataAccess = IoC.Resolve<IAtaAccess>();
            }

            foreach (IAtaDrive drive in this.ataAccess.Drives)
            {
                AtaItem item;

                // The try covers the whole drive, so an exception from any field read skips that
                // drive's remaining fields. Items already added for it, including its summary
                // item, stay in AtaItems, and the loop moves on to the next drive.
                try
                {
                    // The summary item is named "model : serial" and carries the drive's control
                    // code, cast to int, as its Value.
                    item = new AtaItem()
                    {
                        XtuName = drive.DriveModel + " : " + drive.SerialNum,
                        Firmware = drive.FirmwareRev,
                        SerialNum = drive.SerialNum,
                        Value = (int)drive.ControlCode
                    };

                    this.AtaItems.Add(item);

                    foreach (AtaFieldId field in Enum.GetValues(typeof(AtaFieldId)))
                    {
                        // Only the five fields listed below produce items, and every other member
                        // falls through to default and is skipped.
                        switch (field)
                        {
                            case AtaFieldId.ApmLevel:
                            case AtaFieldId.StreamingAudioSpeedLogged:
                            case AtaFieldId.StreamingAudioSpeedSticky:
                            case AtaFieldId.TcgStatus:
                                item = new AtaItem()
                                {
                                    XtuName = field.ToString(),
                                    SerialNum = drive.SerialNum,
                                    Firmware = drive.FirmwareRev,
                                };

                                item.Value = (int)this.ataAccess.ReadAtaField(drive, field);

                                this.AtaItems.Add(item);
                                break;

                            // This case builds the same kind of item as the group above, reading
                            // the field value from the drive.
                            case AtaFieldId.CurrentPowerMode:
                                item = new AtaItem()
                                {
                                    XtuName = field.ToString(),
                                    SerialNum = drive.SerialNum,
                                    Firmware = drive.FirmwareRev,
                                };

                                item.Value = (int)this.ataAccess.ReadAtaField(drive, field);

                                this.AtaItems.Add(item);
                                break;

                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Exception when working with drive " + drive.DriveModel + " : " + drive.SerialNum);
                }
            }
        }
    }
}
