/*
 * Window shown when processing finishes; it only loads its XAML layout and closes itself when its
 * close button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace ListwareForArcGis.Components.Personator
{
    /// <summary>
    /// Interaction logic for ProcessComplete.xaml
    /// </summary>
    public partial class ProcessComplete : Window
    {
        public ProcessComplete()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
