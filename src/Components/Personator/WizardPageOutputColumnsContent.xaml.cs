/*
 * Code-behind for the output columns page; each checkbox click recomputes whether the step may
 * advance.
 */
using System.Windows;
using System.Windows.Controls;

namespace ListwareForArcGis.Components.Personator
{
    /// <summary>
    /// Interaction logic for WizardPageOutputColumnsContent.xaml
    /// </summary>
    public partial class WizardPageOutputColumnsContent : UserControl
    {
        public WizardPageOutputColumnsContent()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Checkbox Clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            StepOutputColumns theStep = this.DataContext as StepOutputColumns;
            if (theStep == null) return;
            // The step is valid while at least one of the eight output checkboxes is set, so
            // clearing the last one blocks moving on.
            if (theStep.MinimalFieldsSelected() == true)
            {
                theStep.IsValid = true;
            }
            else
            {
                theStep.IsValid = false;
            }
        }
    }
}
