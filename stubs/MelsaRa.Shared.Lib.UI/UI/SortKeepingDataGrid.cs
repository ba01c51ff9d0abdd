// Stand-in for the maker's shared library (MelsaRa.Shared.Lib.UI): a DataGrid that keeps its sort.
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls
{
    /// <summary>A DataGrid that keeps its sort order and sort arrows when its items are replaced.</summary>
    public class SortKeepingDataGrid : DataGrid
    {
        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            SortDescription[] sortDescriptions = Items.SortDescriptions.ToArray();
            ListSortDirection?[] sortDirections = Columns.Select(column => column.SortDirection).ToArray();

            base.OnItemsSourceChanged(oldValue, newValue);

            Items.SortDescriptions.Clear();
            foreach (SortDescription sortDescription in sortDescriptions)
            {
                Items.SortDescriptions.Add(sortDescription);
            }
            for (int i = 0; i < sortDirections.Length; i++)
            {
                Columns[i].SortDirection = sortDirections[i];
            }
        }
    }
}
