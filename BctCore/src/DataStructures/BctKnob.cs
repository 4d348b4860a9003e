/*
 * Holds one knob's settings as raw BIOS values and as display values, along with its id, supported
 * values, range, flags and validation state. The name is derived from the id on each read, and the
 * value type from the value count. All other members are plain stored properties that callers fill
 * in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BravaRex.Common;
using ControlValidation;

namespace BctCore.DataStructures
{
    public class BctKnob
    {
        /// <summary>
        /// Starts ValidationResults as an empty list so results can be added without a null check,
        /// though the public setter can still replace it or set it to null.
        /// </summary>
        public BctKnob()
        {
            this.ValidationResults = new List<ControlValidationResult>();
        }

        public uint Id { get; set; }

        public string Name
        {
            get
            {
                // Nothing is cached, so changing Id also changes the Name returned.
                return ControlIdHelper.ControlIdToControlName(this.Id);
            }
        }

        /// <summary>
        /// Has no default and stays null until a caller sets it.
        /// </summary>
        public IEnumerable<decimal> SupportedValues { get; set; }

        public uint Precision { get; set; }

        public uint DefaultBiosValue { get; set; }

        public uint ActiveBiosValue { get; set; }

        public decimal DefaultValue { get; set; }

        public decimal ActiveValue { get; set; }

        public uint MinBiosValue { get; set; }

        public uint MaxBiosValue { get; set; }

        public int MinDisplayValue { get; set; }

        public int MaxDisplayValue { get; set; }

        public uint ValueCount { get; set; }

        public uint Flags { get; set; }

        /// <summary>
        /// A ValueCount of 0xFFFF marks a discrete knob. Every other count, including zero, is
        /// reported as continuous.
        /// </summary>
        public string ValueType
        {
            get
            {
                if (this.ValueCount == 0xFFFF)
                {
                    return "Discrete";
                }

                return "Continuous";
            }
        }

        public bool IsValid
        {
            get;
            set;
        }

        public bool Shaded
        {
            get;
            set;
        }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Property list is writable")]
        public List<ControlValidationResult> ValidationResults 
        { 
            get;
            set; 
        }
    }
}
