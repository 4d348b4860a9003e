/*
 * Informational dialog bound to a new VoltageModeProposeViewModel; OK closes it, and the help link
 * shows the UndervoltProtection topic through the IHelpManager resolved from IoC.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using StandardTheme;
using BravaRex.Common;
using PerfTune.ViewModels.Modals;
using PerfTune.Managers;
namespace PerfTune.Views.Modals
{
    public partial class VoltageModeProposeWindow : CustomWindow
    {
        public VoltageModeProposeWindow()
        {
            // DataContext is set before InitializeComponent, so bindings already have a source
            // when the markup loads.
            this.DataContext = new VoltageModeProposeViewModel();
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HelpLink_Click(object sender, RoutedEventArgs e)
        {
            var helpmanager = IoC.Resolve<IHelpManager>();
            Console.WriteLine("Show help for HelpTopic.UndervoltProtection");
            helpmanager.ShowHelp("UndervoltProtection");
        }
    }
}
