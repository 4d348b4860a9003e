/*
 * Plain data holder pairing a decimal value with a double position.
 */
using System.Windows;

namespace PerfTune.Views {
    public class TrendDataPoint {
        public decimal Value {
            get;
            set;
        }

        public double Position {
            get;
            set;
        }
    }

}
