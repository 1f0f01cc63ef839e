using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;

namespace ListwareForArcGis.Components.Personator
{
    /// <summary>
    /// Shared state for every wizard step; each step reaches it through WizardContent, which casts
    /// the page's Data.
    /// </summary>
    internal class PersonatorWizardData : INotifyPropertyChanged
    {
        /// <summary>
        /// Constructor
        /// </summary>
        internal PersonatorWizardData()
        { Check = true; }

        #region Event Handlers
        /// <summary>
        /// Notifies PropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (object sender, PropertyChangedEventArgs e) => { };
        #endregion

        #region Properties
        /// <summary>
        /// Check Latest Listware Version
        /// </summary>
        public bool Check
        {
            // Always reports true, and the setter discards values, so the constructor's assignment
            // has no effect.
            get
            {
                return true;
            }
            set
            {
            }
        }
        /// <summary>
        /// Customer Credit Balance
        /// </summary>
        public long CreditBalance { get; set; }
        /// <summary>
        /// Customer Credit Usage
        /// </summary>
        public long CreditUsage { get; set; }
        /// <summary>
        /// Customer License
        /// </summary>
        public string License { get; set; }
        /// <summary>
        /// Customer ID
        /// </summary>
        public string CustomerID { get; set; }
        /// <summary>
        /// Listware Version
        /// </summary>
        public string Version
        {
            get
            {
                // Computed on each read, so it is not stored with the rest of the wizard data.
                return Utility.GetVersion();
            }
        }
        /// <summary>
        /// Flag for wizard to use for when the Finish button is clicked. Processing clears it when
        /// a step or a batch fails, so the run is not shown as complete.
        /// </summary>
        public bool ShouldRun { get; set; }
        /// <summary>
        /// Source ObjectID Field Name
        /// </summary>
        public string SourceObjectIdName { get; set; }
        /// <summary>
        /// Selected Object IDs
        /// </summary>
        public IReadOnlyList<long> SelectedObjectIDs { get; set; }
        /// <summary>
        /// Rows to be processed
        /// </summary>
        public long RowsProcessed { get; set; }
        /// <summary>
        /// List of Input Address Columns candidates
        /// </summary>
        public List<string> ColumnsToChoose { get; set; }
        /// <summary>
        /// Address Cleansing user selected address full name column
        /// </summary>
        public string InputColumnFullName { get; set; }
        /// <summary>
        /// Address Cleansing user selected address last name column
        /// </summary>
        public string InputColumnLastName { get; set; }
        /// <summary>
        /// Address Cleansing user selected address address1 column
        /// </summary>
        public string InputColumnAddr1 { get; set; }
        /// <summary>
        /// Address Cleansing user selected address address2 column
        /// </summary>
        public string InputColumnAddr2 { get; set; }
        /// <summary>
        /// Address Cleansing user selected address city column
        /// </summary>
        public string InputColumnCity { get; set; }
        /// <summary>
        /// Address Cleansing user selected address state column
        /// </summary>
        public string InputColumnState { get; set; }
        /// <summary>
        /// Address Cleansing user selected address postal code column
        /// </summary>
        public string InputColumnPostalCode { get; set; }
        /// <summary>
        /// Address Cleansing user selected output Address1 checkbox
        /// </summary>
        public bool OutputColumnAddress1 { get; set; }
        /// <summary>
        /// Address Cleansing user selected output Address2 checkbox
        /// </summary>
        public bool OutputColumnAddress2 { get; set; }
        /// <summary>
        /// Address Cleansing user selected output Suite checkbox
        /// </summary>
        public bool OutputColumnSuite { get; set; }
        /// <summary>
        /// Address Cleansing user selected output City checkbox
        /// </summary>
        public bool OutputColumnCity { get; set; }
        /// <summary>
        /// Address Cleansing user selected output State checkbox
        /// </summary>
        public bool OutputColumnState { get; set; }
        /// <summary>
        /// Address Cleansing user selected output Postal Code checkbox
        /// </summary>
        public bool OutputColumnPostalCode { get; set; }
        /// <summary>
        /// Address Cleansing user selected output MAK checkbox
        /// </summary>
        public bool OutputColumnMAK { get; set; }
        /// <summary>
        /// Address Cleansing user selected output ResultCodes checkbox
        /// </summary>
        public bool OutputColumnResultCodes { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Notifies PropertyChanged listeners
        /// <param name="name">Name of property</param>
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            // The event starts with an empty handler, so raising it never needs a null check.
            this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
    /// <summary>
    /// Base for every step: WizardContent and IsValid raise a change for all properties, because
    /// the name passed is empty.
    /// </summary>
    internal class StepBase : WizardPage
    {
        bool _theCurrentPage;
        protected bool _isValid;

        #region Properties

        /// <summary>
        /// User data associated with the step
        /// </summary>
        public PersonatorWizardData WizardContent
        {
            // Throws if Data holds anything other than a PersonatorWizardData.
            get { return (PersonatorWizardData)this.Data; }
            set
            {
                this.Data = value;
                NotifyPropertyChanged("");
            }
        }
        /// <summary>
        /// Define that the page is valid
        /// </summary>
        public override bool IsValid
        {
            get { return _isValid; }
            set
            {
                _isValid = value;
                // An empty name tells bindings that every property changed, so the wizard rereads
                // IsValid.
                NotifyPropertyChanged("");
            }
        }

        #endregion

        /// <summary>
        /// Detect changes to the current page in the wizard
        /// </summary>
        /// <param name="name"></param>
        protected override void NotifyPropertyChanged(string name = "")
        {
            // Tracks whether this step is currently shown; other notifications pass straight
            // through to the base.
            if (name == "IsCurrentPage")
            {
                if (this.IsCurrentPage == true)
                {
                    _theCurrentPage = true;
                }
                else if (_theCurrentPage == true && this.IsCurrentPage == false)
                {
                    _theCurrentPage = false;
                }
            }
            base.NotifyPropertyChanged(name);
        }
        #region Constructors
        public StepBase() { }
        #endregion
    }
    /// <summary>
    /// Licence step; it is valid only once a customer ID has been stored by a successful
    /// validation.
    /// </summary>
    internal class StepCleansingOperations : StepBase
    {

        protected override void NotifyPropertyChanged(string name = "")
        {
            base.NotifyPropertyChanged(name);
        }
        /// <summary>
        /// Define that the wizard step is valid
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (MinimalFieldsSelected() == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                base.IsValid = value;
            }
        }
        /// <summary>
        /// Throws if WizardContent is null, since the data is read without a check.
        /// </summary>
        public bool MinimalFieldsSelected()
        {
            PersonatorWizardData theWizardData = this.WizardContent;
            if (!string.IsNullOrEmpty(theWizardData.CustomerID))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        protected override void OnInitialize()
        {
            // Copies the computed validity into the stored base value so a step already complete
            // on entry does not block the wizard.
            if (this.IsValid == true)
            {
                this.IsValid = true;
            }
        }
    }
    /// <summary>
    /// Input-column step; its validity depends only on the address columns chosen.
    /// </summary>
    internal class StepInputColumns : StepBase
    {
        protected override void NotifyPropertyChanged(string name = "")
        {
            base.NotifyPropertyChanged(name);
        }

        #region Properties
        /// <summary>
        /// Define that the wizard step is valid
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (MinimalInputAddressFieldsSelected() == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                base.IsValid = value;
            }
        }
        public bool MinimalInputAddressFieldsSelected()
        {
            PersonatorWizardData theWizardData = this.WizardContent;
            // && binds tighter than ||, so this reads as (Addr1 or Addr2) and ((City and State) or
            // PostalCode); for example Addr1 plus PostalCode passes, while Addr1 plus City alone
            // fails.
            if ((!string.IsNullOrEmpty(theWizardData.InputColumnAddr1) || !string.IsNullOrEmpty(theWizardData.InputColumnAddr2)) &&
                (!string.IsNullOrEmpty(theWizardData.InputColumnCity) && !string.IsNullOrEmpty(theWizardData.InputColumnState) || !string.IsNullOrEmpty(theWizardData.InputColumnPostalCode)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        protected override void OnInitialize()
        {
            if (this.IsValid == true)
            {
                this.IsValid = true;
            }
        }
        #endregion
    }
    /// <summary>
    /// Output-column step; valid when at least one of the eight output flags is set.
    /// </summary>
    internal class StepOutputColumns : StepBase
    {
        protected override void NotifyPropertyChanged(string name = "")
        {
            base.NotifyPropertyChanged(name);
        }

        /// <summary>
        /// Define that the wizard step is valid
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (MinimalFieldsSelected() == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                base.IsValid = value;
            }
        }
        public bool MinimalFieldsSelected()
        {
            PersonatorWizardData theWizardData = this.WizardContent;
            // Adding an output option means adding its flag here, or choosing only that option
            // will leave the step invalid.
            if (theWizardData.OutputColumnAddress1 || theWizardData.OutputColumnAddress2 || theWizardData.OutputColumnSuite ||
               theWizardData.OutputColumnCity || theWizardData.OutputColumnState || theWizardData.OutputColumnPostalCode ||
               theWizardData.OutputColumnMAK || theWizardData.OutputColumnResultCodes)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        protected override void OnInitialize()
        {
            if (this.IsValid == true)
            {
                this.IsValid = true;
            }
        }
    }
    /// <summary>
    /// Review step; it has nothing to check, so it becomes valid as soon as it is shown.
    /// </summary>
    internal class StepReviewSettings : StepBase
    {
        public StepReviewSettings()
        {
        }
        protected override void NotifyPropertyChanged(string name = "")
        {
            if (name == "IsCurrentPage")
            {
                if (this.IsCurrentPage == true)
                {
                    // Set before the base notification runs so the wizard sees the step as valid
                    // when it reacts to the page change.
                    IsValid = true;
                }
            }
            base.NotifyPropertyChanged(name);
        }
    }
}
