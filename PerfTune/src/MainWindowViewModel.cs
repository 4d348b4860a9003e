/*
 * Holds a settable gutter height that Initialize sets to 120.
 */
namespace PerfTune
{
    public class MainWindowViewModel
    {
        public int GutterHeight { get; set; }

        public void Initialize()
        {
            GutterHeight = 120;
        }

        public void SaveState()
        {
        }
    }
}
