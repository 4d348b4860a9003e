/*
 * Code-behind whose only logic is its help link, which resolves an IHelpManager from the IoC
 * container on each click and asks it for the "AIOC" topic.
 */
using System.Windows;
using System.Windows.Controls;
using PerfTune.Managers;
using System.Diagnostics.CodeAnalysis;

namespace PerfTune.Views
{
    public partial class AiocView : UserControl
    {
        public AiocView()
        {
            this.InitializeComponent();
        }

        private void HelpLink_Click(object sender, RoutedEventArgs e)
        {
            var helpManager = BravaRex.Common.IoC.Resolve<IHelpManager>();
            helpManager.ShowHelp("AIOC");
        }
    }
}
