using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BravaRex.Common
{
    /// <summary>
    /// The outcome of a tuning request: one code per control it touched and a general code, the
    /// most specific of them (Success when every control succeeded). It converts to true exactly
    /// when the general code is Success. The default value, which a proposal that changed nothing
    /// returns, names no control and counts as success.
    /// </summary>
    [DataContract]
    public struct TuningResult
    {
        [DataMember]
        private readonly Dictionary<uint, TuningErrorCode> codes;

        public TuningResult(TuningErrorCode generalCode)
        {
            codes = new Dictionary<uint, TuningErrorCode>();
            GeneralCode = generalCode;
        }

        public TuningResult(uint controlId, TuningErrorCode code)
        {
            codes = new Dictionary<uint, TuningErrorCode> { [controlId] = code };
            GeneralCode = code;
        }

        public TuningResult(Dictionary<uint, TuningErrorCode> controlCodes)
        {
            codes = new Dictionary<uint, TuningErrorCode>();
            GeneralCode = TuningErrorCode.Success;
            foreach (var code in controlCodes)
            {
                codes[code.Key] = code.Value;
                GeneralCode = GeneralCode.SelectMostSpecific(code.Value);
            }
        }

        [DataMember]
        public TuningErrorCode GeneralCode { get; private set; }

        public IEnumerable<KeyValuePair<uint, TuningErrorCode>> AllCodes => Codes.ToList();

        private Dictionary<uint, TuningErrorCode> Codes => codes ?? new Dictionary<uint, TuningErrorCode>();

        /// <summary>
        /// Both results' codes; where both name a control, the more specific code is kept.
        /// </summary>
        public static TuningResult Merge(TuningResult first, TuningResult second)
        {
            TuningResult merged = new TuningResult(first.GeneralCode.SelectMostSpecific(second.GeneralCode));
            foreach (var code in first.Codes.Concat(second.Codes))
            {
                merged.codes[code.Key] = merged.codes.TryGetValue(code.Key, out TuningErrorCode known) ? known.SelectMostSpecific(code.Value) : code.Value;
            }

            return merged;
        }

        /// <summary>
        /// The result for one control: its own code, or the general code when it has none.
        /// </summary>
        public TuningResult SpecificResult(uint controlId)
        {
            return new TuningResult(controlId, Codes.TryGetValue(controlId, out TuningErrorCode code) ? code : GeneralCode);
        }

        /// <summary>
        /// A package control written through its per-core constituents reports what they
        /// reported: when it has a code and any constituent has one, its code becomes the most
        /// specific of the constituents' codes.
        /// </summary>
        public void ConformResultToConstituents(uint packageId, IEnumerable<uint> constituentIds)
        {
            var known = Codes;
            var constituentCodes = constituentIds.Where(known.ContainsKey).Select(id => known[id]).ToList();
            if (codes != null && codes.ContainsKey(packageId) && constituentCodes.Count > 0)
            {
                codes[packageId] = constituentCodes.Aggregate(TuningErrorCode.Success, (all, code) => all.SelectMostSpecific(code));
            }
        }

        public static implicit operator bool(TuningResult result)
        {
            return result.GeneralCode == TuningErrorCode.Success;
        }

        public override string ToString()
        {
            return GeneralCode + (Codes.Count == 0 ? string.Empty : " [" + string.Join(", ", Codes.Select(c => c.Key + ": " + c.Value)) + "]");
        }
    }

    public class Pair<TFirst, TSecond>
    {
        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; }
        public TSecond Second { get; }
    }
}
