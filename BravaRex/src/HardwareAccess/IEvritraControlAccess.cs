/*
 * Declares operations that read a support flag and a maximum profile, and get or set the active
 * LED color code.
 */
namespace BravaRex.HardwareAccess
{
    public interface IEvritraControlAccess
    {
        bool GetUtilitySupportFlag();

        uint GetMaximumProfile();

        uint GetActiveLedColor();

        void SetActiveLedColor(uint colorCode);
    }
}
