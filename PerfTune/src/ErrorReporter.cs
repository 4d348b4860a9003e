/*
 * Shows tuning errors to the user in a modal error window on the WPF UI thread, and shows no
 * window when the error yields no list entries.
 */
namespace PerfTune
{
    using System.Linq;
    using System.Windows;

    using BravaRex.Common;

    using PerfTune.ViewModels;
    using PerfTune.Views;

    public class ErrorReporter : IErrorReporter
    {
        /// <summary>
        /// Reports our error to the user in a messagebox
        /// </summary>
        /// <param name="error"></param>
        public void ReportError(TuningError error)
        {
            // Invoke is synchronous, so a background caller blocks until the modal dialog is
            // closed.
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                TuningErrorWindowViewModel tuningerror = new TuningErrorWindowViewModel(error);

                if (tuningerror.ErrorList.Count() > 0)
                {
                    TuningErrorWindow tew = new TuningErrorWindow() { DataContext = tuningerror };
                    tew.ShowDialog();
                }
            }));
        }
    }
}
