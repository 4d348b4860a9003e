/*
 * Defines a class whose only member is a parameterless constructor that does nothing.
 */
using System.Windows;

namespace PerfTune.ViewModels
{
    public class DapViewModel
    {
        public DapViewModel()
        {

        }
    }
}
