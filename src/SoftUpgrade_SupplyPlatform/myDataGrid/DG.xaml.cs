/*
 * Shows the rows of a DataTable in a WPF DataGrid, with each row wrapped in an object that carries
 * a check flag, and returns the checked rows as a new table. The constructor builds the columns
 * once. SetValue supplies the data and replaces the wrappers, so earlier check marks are lost.
 * GetCheckedItem returns null until SetValue has been called.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

namespace myDataGrid
{
    /// <summary>
    /// DG.xaml 的交互逻辑
    /// </summary>
    public partial class DG : UserControl
    {
        private DataTable dtable = null;
        private List<DataGridRowModel.DataGridRow> rows = new List<DataGridRowModel.DataGridRow>();

        /// <summary>
        /// 按字典的顺序建列（列名 → 表头），isCheck 为真时首列为勾选列
        /// </summary>
        public DG(Dictionary<string, string> conHDic, bool isCheck)
        {
            InitializeComponent();
            if (isCheck)
                dataGrid.Columns.Add(new DataGridCheckBoxColumn
                {
                    Header = "选择",
                    Binding = new Binding("IsChecked") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
                });
            foreach (KeyValuePair<string, string> col in conHDic)
                dataGrid.Columns.Add(new DataGridTextColumn { Header = col.Value, Binding = new Binding("Row[" + col.Key + "]"), IsReadOnly = true });
        }

        /// <summary>
        /// 显示表中的行，最多 maxCount 行
        /// </summary>
        public void SetValue(DataTable dtable, int maxCount)
        {
            this.dtable = dtable;
            // Take caps the shown rows, so a table of 500 rows with maxCount 100 shows the first
            // 100, and a maxCount of zero or less shows none.
            rows = dtable.Rows.Cast<DataRow>().Take(maxCount)
                .Select(r => new DataGridRowModel.DataGridRow { Row = r }).ToList();
            dataGrid.ItemsSource = rows;
        }

        /// <summary>
        /// 勾选的行；未设置数据时为 null
        /// </summary>
        public DataTable GetCheckedItem()
        {
            if (dtable == null)
                return null;
            // Clone copies only the schema, so ImportRow adds rows with matching columns; when
            // nothing is checked the result is an empty table, not null.
            DataTable dt = dtable.Clone();
            foreach (DataGridRowModel.DataGridRow row in rows.Where(r => r.IsChecked))
                dt.ImportRow(row.Row);
            return dt;
        }
    }
}
