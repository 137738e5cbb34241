/*
 * Pairs a check flag with the DataRow it marks, as the item type the grid binds to.
 */
using System.Data;

namespace myDataGrid
{
    public class DataGridRowModel
    {
        /// <summary>
        /// 表格的行：勾选状态和所显示的数据行
        /// </summary>
        public class DataGridRow
        {
            public bool IsChecked { get; set; }
            public DataRow Row { get; set; }
        }
    }
}
