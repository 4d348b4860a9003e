/*
 * Stores and reads string, double and bool values under string keys through the ISavedSettings
 * service taken from the IoC container, converting numbers and bools to and from invariant-culture
 * text. Null or empty keys are never passed on: writes and deletes are ignored and reads return a
 * default.
 */
using BravaRex.Common;
using PerfTuneCommon.Interfaces;
using System.Globalization;

namespace PerfTune.Managers
{
    /// <summary>
    /// This manager preserves state in the saved settings for multiple
    /// states used in the app.
    /// </summary>
    public class StateManager : IStateManager
    {
        ISavedSettings savedSettings;

        public StateManager()
        {
            // The settings service must be registered before this constructor runs; the assert
            // checks that the resolve produced an instance.
            this.savedSettings = IoC.Resolve<ISavedSettings>();
            Contract.Assert(this.savedSettings != null, "savedSettings must not be null");
        }

        public void DeleteState(string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                this.savedSettings.DeleteSetting(key);
            }
        }

        public double? GetDoubleState(string key)
        {
            // An empty key yields 0 here, while a missing or unparsable setting yields null, so
            // callers cannot treat the two alike.
            if (string.IsNullOrEmpty(key)) return 0;

            string value;
            bool result = this.savedSettings.GetSetting(key, out value);
            if (result)
            {
                double doubleValue = 0;
                // NumberStyles.Number allows a sign, a decimal point and group separators but no
                // exponent, so text such as "1E+20" written by the double UpdateState reads back
                // as null.
                if (double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out doubleValue))
                {
                    return doubleValue;
                }
            }
            return null;
        }

        public string GetState(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;

            string value;
            bool result = this.savedSettings.GetSetting(key, out value);
            if (result)
            {
                return value;
            }
            else
            {
                return string.Empty;
            }
        }

        public bool? GetBoolState(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;

            string value;
            bool result = this.savedSettings.GetSetting(key, out value);
            if (result)
            {
                bool boolValue = false;
                // bool.TryParse ignores case and surrounding whitespace, so the "True" and "False"
                // written by bool.ToString read back; any other text gives null.
                if (bool.TryParse(value, out boolValue))
                {
                    return boolValue;
                }
            }
            return null;
        }

        public void UpdateState(string key, string value)
        {
            // A null value is ignored, but an empty string is stored.
            if (string.IsNullOrEmpty(key) || value == null) return;
            this.savedSettings.UpdateSetting(key, value);
        }

        public void UpdateState(string key, double value)
        {
            if (string.IsNullOrEmpty(key)) return;
            this.savedSettings.UpdateSetting(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void UpdateState(string key, bool value)
        {
            if (string.IsNullOrEmpty(key)) return;
            this.savedSettings.UpdateSetting(key, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
