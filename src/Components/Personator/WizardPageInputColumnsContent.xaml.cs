/*
 * Code-behind for the input columns page; every combo box change recomputes whether the step may
 * advance.
 */
using System.Windows;
using System.Windows.Controls;

namespace ListwareForArcGis.Components.Personator
{
    /// <summary>
    /// Interaction logic for WizardPageInputColumnsContent.xaml
    /// </summary>
    public partial class WizardPageInputColumnsContent : UserControl
    {
        public WizardPageInputColumnsContent()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Address Cleansing Combobox changed
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            StepInputColumns theStep = this.DataContext as StepInputColumns;
            if (theStep == null) return;
            // Passes with an address line plus either both city and state or a postal code: Addr1
            // with PostalCode passes, Addr2 with only City fails.
            if (theStep.MinimalInputAddressFieldsSelected() == true)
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
