/*
 * A key-value store with string, double and bool setters per key, nullable typed getters, and
 * deletion by key.
 */
namespace PerfTune.Managers
{
    public interface IStateManager
    {
        void DeleteState(string key);
        bool? GetBoolState(string key);
        double? GetDoubleState(string key);
        string GetState(string key);
        void UpdateState(string key, string value);
        void UpdateState(string key, double value);
        void UpdateState(string key, bool value);
    }
}
