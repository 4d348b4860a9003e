/*
 * Exposes navigation items and the current NavigationMode, with methods to initialize, navigate by
 * item id and switch modes. OnNavigationModeChanged signals mode switches.
 */
using System;
using System.Collections.ObjectModel;
using PerfTune.ViewModels;

namespace PerfTune
{
    public interface INavigationViewModel
    {
        NavigationMode CurrentMode { get; }
        void Initialize();
        /// <summary>
        /// This overload also takes a defaultDestination string alongside the item id.
        /// </summary>
        void NavigateToItem(string itemId, string defaultDestination);
        void NavigateToItem(string itemId);
        ObservableCollection<NavigationItemViewModel> NavigationItems { get; }
        event Action OnNavigationModeChanged;
        void SetNavigationMode(NavigationMode mode);
        void ShowBugReporting();
        void ShowHelp();
        void ShowXtuSettings(System.Windows.Threading.Dispatcher dispatcher);
    }
}
