/*
 * Sizes a ComboBox to fit its widest item. It opens the drop-down through UI Automation so that
 * item containers get generated, then measures them. One delegate listens to both the generator's
 * StatusChanged and DropDownOpened events. It does its work only once the drop-down is open and
 * containers exist, then detaches itself from both events and collapses the drop-down.
 */
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PerfTune.Utilities
{
    public static class ComboBoxExtensionMethods
    {
        public static void SetWidthFromItems(this ComboBox comboBox)
        {
            double comboBoxWidth = 19; // constant factor for arrow button
                                       // Create AutomationPeer
            ComboBoxAutomationPeer peer = new ComboBoxAutomationPeer( comboBox );
            // Get the ExpandCollapse interface
            IExpandCollapseProvider expandCollapseProvider =
                (IExpandCollapseProvider)peer.GetPattern( PatternInterface.ExpandCollapse );
            // ExpandCollapse the combobox, which will generate items
            System.EventHandler periodicEvents = null; // must be assigned before refering
            periodicEvents = delegate
            {
                // Either event may arrive first. Both conditions must hold before containers can
                // be measured, so earlier calls do nothing and wait for the next event.
                if (comboBox.IsDropDownOpen && comboBox.ItemContainerGenerator.Status
                == GeneratorStatus.ContainersGenerated)
                // Let's go through all generated items
                {
                    double maxWidthOfComboBoxItem = 0;
                    foreach (var item in comboBox.Items)
                    {
                        ComboBoxItem comboBoxItem =
                        comboBox.ItemContainerGenerator.ContainerFromItem( item ) as ComboBoxItem;
                        if (comboBoxItem != null)
                        {
                            // Measuring with unbounded space gives each item's natural width.
                            // Items that have no container are skipped.
                            comboBoxItem.Measure( new System.Windows.Size( double.PositiveInfinity, double.PositiveInfinity ) );
                            if (comboBoxItem.DesiredSize.Width > maxWidthOfComboBoxItem)
                                maxWidthOfComboBoxItem = comboBoxItem.DesiredSize.Width;
                        }
                    }
                    // For example, a widest item of 80 gives a width of 99.
                    comboBox.Width = comboBoxWidth + maxWidthOfComboBoxItem;
                    comboBox.ItemContainerGenerator.StatusChanged -= periodicEvents;
                    comboBox.DropDownOpened -= periodicEvents;
                    // Close the combo
                    expandCollapseProvider.Collapse();
                }
            };
            // The handlers are attached before Expand so that events raised during expansion are
            // not missed.
            comboBox.ItemContainerGenerator.StatusChanged += periodicEvents;
            comboBox.DropDownOpened += periodicEvents;
            expandCollapseProvider.Expand(); // necessary to get items
        }
    }
}
