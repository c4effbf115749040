using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Quavilia.Libs;
using static Quavilia.Libs.Newton;

namespace Quavilia.Windows
{
    public partial class AdminWindow
    {
        //  ---- a user's page ----------------------------------------------------------

        //  A table: styled header, one column per (header, binding path, width).
        private ListView MakeTable(IEnumerable rows, double height, params (string Header, string Path, double Width)[] cols)
        {
            // Column reordering is off, so columns always stay in the order the caller passes
            // them.
            var view = new GridView { AllowsColumnReorder = false, ColumnHeaderContainerStyle = (Style)FindResource("QuaviliaDataGridHeader") };
            foreach (var c in cols)
            {
                view.Columns.Add(new GridViewColumn { Header = c.Header, Width = c.Width, DisplayMemberBinding = new Binding(c.Path) });
            }
            // The height is fixed by the caller, so a long list scrolls inside the table instead
            // of growing the page.
            var list = new ListView { View = view, Style = (Style)FindResource("QuaviliaDataGridListViewSm"), Height = height, ItemsSource = rows };
            Libs.WheelBubble.Attach(list);   //  let the wheel reach the page around it
            return list;
        }

        /// <summary>
        /// The 6px bottom margin keeps stacked tables from touching.
        /// </summary>
        private Border Framed(FrameworkElement table) => new Border { Style = (Style)FindResource("QuaviliaDataGridCard"), Child = table, Margin = new Thickness(0, 0, 0, 6) };

        //  38px rows below a 42px header, kept between min and max.
        private static double RowsHeight(int count, double row = 38, double min = 92, double max = 340) => System.Math.Max(min, System.Math.Min(max, 42 + count * row));
    }
}
