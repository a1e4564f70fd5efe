/*
 * Modeless window that MainWindow shows while the log search runs.
 */
using System.Windows;

namespace WpfApp3
{
    public partial class loadingWindow : Window
    {
        public loadingWindow()
        {
            InitializeComponent();
        }
    }
}
