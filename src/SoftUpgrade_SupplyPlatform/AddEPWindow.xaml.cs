/*
 * Shows a list of strings one per line in an editable rich text box, titled with how many there
 * were. When the window closes, the text is split back into lines, empty lines are dropped, and
 * the result is passed to InfoEvent subscribers. Both the save and close buttons just close the
 * window, so subscribers receive the edited list either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace SoftUpgrade_SupplyPlatform
{
    /// <summary>
    /// AddEPWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AddEPWindow : Window
    {
        public delegate void InfoEventHandler(List<string> striparr);

        /// <summary>
        /// Raised only from Window_Closing, once per close, with the edited lines.
        /// </summary>
        public event InfoEventHandler InfoEvent;

        public AddEPWindow(List<string> striparr)
        {
            InitializeComponent();

            // The count in the title is fixed at construction and is not updated as the text is
            // edited.
            lab_title.Content = "远程IP设置(" + striparr.Count().ToString() + ")";
            AddContent(striparr);
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void AddContent(List<string> striparr)
        {
            foreach (string s in striparr)
            {
                // Each entry ends with "\r\n", the same separator Window_Closing splits on.
                richText.AppendText(s + "\r\n");
            }
        }

        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            // The edited list is published by Window_Closing, not here.
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TextRange range3 = new TextRange(
                               // TextPointer to the start of content in the RichTextBox.
                               richText.Document.ContentStart,
                               // TextPointer to the end of content in the RichTextBox.
                               richText.Document.ContentEnd
                               );
            // The text ends with a trailing newline, so splitting "a\r\nb\r\n" gives "a", "b", "".
            List<string> striparr = range3.Text.Split(new string[1] { "\r\n" }, StringSplitOptions.None).ToList();
            // Filtering turns the example into "a", "b". Lines holding only spaces are kept.
            striparr = striparr.Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (InfoEvent != null)
                InfoEvent(striparr);
        }
    }
}
