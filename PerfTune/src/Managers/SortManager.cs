using PerfTuneCommon.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace PerfTune.Managers
{
    public static class SortManager
    {
        /// <summary>
        /// Renumbers items to 1..n in their present order when orders repeat; returns true if
        /// anything was renumbered.
        /// </summary>
        public static bool CleanupSortOrder(List<ISortableItem> itemList)
        {
            // Count distinct returns the number of unique sort items, if it isn't the
            // same as the total count of items, some items are mssing sort orders
            // or have duplicate ones, may need to perform some cleanup
            // if distinct count == count, then skip cleanup
            var distinctSortOrderCount = itemList.Select(p => p.SortOrder).Distinct().Count();
            if (distinctSortOrderCount != itemList.Count)
            {
                // Indicates something needs to be cleaned up
                List<ISortableItem> sortedList = itemList.OrderBy(p => p.SortOrder).ToList();
                for (int i = 0; i < sortedList.Count(); i++)
                {
                    sortedList[i].SortOrder = i + 1;
                }
                return true;
            }
            else
            {
                // Nothing to do
                return false;
            }
        }

        /// <summary>
        /// Swaps the item with its nearest neighbour in the given direction; positive means toward
        /// the end, zero or less toward the start. Returns both swapped items, or an empty list if
        /// not found or already at the edge.
        /// </summary>
        public static List<ISortableItem> Move(List<ISortableItem> itemList, string itemId, int direction)
        {
            List<ISortableItem> movedItems = new List<ISortableItem>();

            // Find the item to move
            ISortableItem refControl = itemList.FirstOrDefault(p => p.Id == itemId);
            if (refControl != null)
            {
                ISortableItem mruComboToSwap = null;
                if (direction > 0)
                {
                    // Move towards end of list
                    var swapItems = itemList.Where(p => p.SortOrder >= refControl.SortOrder).Where(p => p.Id != itemId).OrderBy(p => p.SortOrder).ToList();
                    if (swapItems.Count() > 0)
                    {
                        mruComboToSwap = swapItems[0];
                    }
                }
                else
                {
                    // Move towards beginning of list
                    var swapItems = itemList.Where(p => p.SortOrder <= refControl.SortOrder).Where(p => p.Id != itemId).OrderByDescending(p => p.SortOrder).ToList();
                    if (swapItems.Count() > 0)
                    {
                        mruComboToSwap = swapItems[0];
                    }
                }

                if (mruComboToSwap != null)
                {
                    int switchSortOrder = refControl.SortOrder;
                    refControl.SortOrder = mruComboToSwap.SortOrder;
                    mruComboToSwap.SortOrder = switchSortOrder;
                    movedItems.Add(refControl);
                    movedItems.Add(mruComboToSwap);
                }
            }

            return movedItems;
        }
    }
}
