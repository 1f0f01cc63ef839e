/*
 * Code-behind for the license page of the wizard, whose DataContext is expected to be a
 * StepCleansingOperations sharing one PersonatorWizardData with the other steps. Loading the page
 * puts the stored license back in the password box, and typing a different license clears the
 * customer ID and credit figures. The validate button looks up customer info for the typed license
 * and fills the customer ID, credit balance and usage estimate, or clears them on failure. The
 * step's validity is then recomputed from whether a customer ID is set.
 */
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ListwareForArcGis.Components.Personator
{
    /// <summary>
    /// Interaction logic for WizardPageCleansingOperationsContent.xaml
    /// </summary>
    public partial class WizardPageCleansingOperationsContent : UserControl
    {
        #region Constructors
        public WizardPageCleansingOperationsContent()
        {
            InitializeComponent();
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// load any stored data
        /// </summary>
        protected void OnLoad(object sender, RoutedEventArgs e)
        {
            // The license is copied into the password box in code, since a PasswordBox cannot be
            // bound, so the value survives moving back and forth between pages.
            PersonatorWizardData theWizardContent = (this.DataContext as StepCleansingOperations).WizardContent;
            if (theWizardContent != null)
            {
                this.txtLicense.Password = theWizardContent.License;
            }
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
        }
        /// <summary>
        /// Each edit re-enables the validate button, but the stored data is reset only when the
        /// typed value differs from the stored license; if the value OnLoad restores raises this
        /// event, the two are equal and the validated customer ID is kept.
        /// </summary>
        private void txtLicense_TextChanged(object sender, RoutedEventArgs e)
        {
            StepCleansingOperations theStep = this.DataContext as StepCleansingOperations;
            if (theStep == null) return;
            PersonatorWizardData theWizardContent = theStep.WizardContent;
            btnValidateLicense.IsEnabled = true;
            if (theWizardContent != null)
            {
                if (theWizardContent.License != this.txtLicense.Password)
                {
                    theWizardContent.CustomerID = "";
                    theWizardContent.License = this.txtLicense.Password;
                    this.txtCustomerID.Text = "";
                    theWizardContent.CreditBalance = 0;
                    theWizardContent.CreditUsage = 0;
                    theStep.IsValid = false;
                }
            }

        }
        private async void btnValidateLicense_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Disabled before the awaited lookup so repeated clicks cannot start overlapping
            // queries; it becomes enabled again only when the license is edited.
            btnValidateLicense.IsEnabled = false;
            StepCleansingOperations theStep = this.DataContext as StepCleansingOperations;
            if (theStep == null) return;
            PersonatorWizardData theWizardContent = theStep.WizardContent;
            await ValidateLicense(theStep, theWizardContent);
        }
        private async Task<bool> ValidateLicense(StepCleansingOperations stepCleansingOperations, PersonatorWizardData wizardData)
        {
            bool rtnVal = false;
            QueryCustomerInfo queryCustomerInfo = new QueryCustomerInfo();
            QueryCustomerInfo.QueryCustomerInfoResp customerInfo = await PersonatorWizard.GetCustomerInfoResp(this.txtLicense.Password);
            if (customerInfo != null)
            {
                // Only an empty Result counts as success, and a null reply is treated the same as
                // an error.
                if (customerInfo.Result == "")
                {
                    wizardData.CustomerID = customerInfo.CustomerId;
                    wizardData.License = this.txtLicense.Password;
                    this.txtCustomerID.Text = wizardData.CustomerID;
                    wizardData.CreditBalance = customerInfo.TotalCredits;
                    // Credit usage is estimated from the number of selected object IDs, so 250
                    // selected rows pass 250 to the estimate.
                    wizardData.CreditUsage = customerInfo.EstimateCreditUsage((int)wizardData.SelectedObjectIDs?.Count);
                    rtnVal = true;
                }
                else
                {
                    // A failed lookup also clears the stored license, so any later edit counts as
                    // a change and resets the fields again.
                    wizardData.CustomerID = "";
                    wizardData.License = "";
                    this.txtCustomerID.Text = "";
                    wizardData.CreditBalance = 0;
                    wizardData.CreditUsage = 0;
                }
            }
            else
            {
                wizardData.CustomerID = "";
                wizardData.License = "";
                this.txtCustomerID.Text = "";
                wizardData.CreditBalance = 0;
                wizardData.CreditUsage = 0;
            }
            if (!rtnVal)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("The License entered was not valid.", "Norvira Listware");
            }

            // Validity follows MinimalFieldsSelected rather than rtnVal, so the step passes
            // whenever a customer ID is set.
            if (stepCleansingOperations.MinimalFieldsSelected() == true)
            {
                stepCleansingOperations.IsValid = true;
            }
            else
            {
                stepCleansingOperations.IsValid = false;
            }

            return rtnVal;
        }
        #endregion
    }
}
