/*
 * Turns the method-call records held by an ACPI hardware recorder into DriverRecord rows for
 * display. The recorder comes from the constructor or, with the parameterless constructor, from
 * the IoC container. Initialize must then be called to fill AcpiRecordList. Each call appends to
 * the list without clearing it, so calling Initialize again adds the recorder's records a second
 * time.
 */
namespace BctCore.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using BravaRex.HardwareServices;

    using BctCore.DataStructures;


    /// <summary>
    /// Holds information about ACPI records
    /// </summary>
    public class AcpiRecordsModel : IAcpiRecordsModel
    {
        /// <summary>
        /// ACPI Hardware Recording access
        /// </summary>
        private IAcpiHardwareRecording acpiRecorder;

        /// <summary>
        /// Initializes a new instance of the AcpiRecordsModel class.
        /// </summary>
        public AcpiRecordsModel()
            : this(IoC.Resolve<IAcpiHardwareRecording>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the AcpiRecordsModel class.
        /// </summary>
        /// <param name="acpi">ACPI hardware recording access layer object</param>
        public AcpiRecordsModel(IAcpiHardwareRecording acpi)
        {
            this.AcpiRecordList = new List<DriverRecord>();
            this.acpiRecorder = acpi;
        }

        /// <summary>
        /// List of ACPI Driver Records
        /// </summary>
        public List<DriverRecord> AcpiRecordList
        {
            get;
            private set;
        }

        /// <summary>
        /// Initialize the list of records from ACPI recorder
        /// </summary>
        public void Initialize()
        {
            // A missing recorder is logged and leaves the list unchanged instead of throwing.
            if (this.acpiRecorder == null)
            {
                Log.LogError("ACPI Recorder was null");
                return;
            }

            Contract.Assert(this.acpiRecorder != null, "ACPI Recorder was null");

            IList<AcpiMethodCallRecord> records = this.acpiRecorder.AcpiHardwareRecord;

            // A null record list is handled like a missing recorder: it is logged and nothing is
            // added. An empty list also adds nothing, after logging a count of 0.
            if (records == null)
            {
                Log.LogError("No acpi records found");
                return;
            }

            Log.LogInformation("ACPI Record count found: " + records.Count);

            foreach (var record in records)
            {
                string returnValueText = string.Empty;
                int returnValueLength = 0;

                // ReturnValue may be null; the row then shows an empty Output and length 0, while
                // Data stays null. Otherwise a 2-byte value {0x01, 0xAB} becomes Output "01-AB"
                // and OutputLength 2.
                if (record.ReturnValue != null)
                {
                    returnValueText = BitConverter.ToString(record.ReturnValue);
                    returnValueLength = record.ReturnValue.Length;
                }

                DriverRecord activeRecord = new DriverRecord()
                {
                    Input = record.ImplementationType.ToString(),
                    MethodName = record.MethodCall.ToString(),
                    OutputLength = returnValueLength,
                    Output = returnValueText,
                    Data = record.ReturnValue,
                };

                // StatusCode and Exception are copied only when the call threw. A record that did
                // not throw keeps whatever StatusCode a new DriverRecord starts with.
                if (record.ExceptionThrown != null)
                {
                    activeRecord.StatusCode = record.StatusCode;
                    activeRecord.Exception = record.ExceptionThrown.ToString();
                }

                activeRecord.ErrorCode = record.ErrorCode;

                // The row gets the checkmark icon only when both codes are zero; any nonzero
                // status or error code selects the error icon.
                if (activeRecord.StatusCode == 0 && activeRecord.ErrorCode == 0)
                {
                    activeRecord.ImagePath = "/graphics/base_checkmark_32.png";
                }
                else
                {
                    activeRecord.ImagePath = "/graphics/error.png";
                }

                this.AcpiRecordList.Add(activeRecord);
            }
        }
    }
}
