/*
 * Drives the address-verification wizard from registration through set-up, step validation and the
 * final run that writes answers to a new table and joins it to the layer. As used here, Host.Layer
 * takes the total and selected row counts, and Host.Chosen returns wizard data with its columns
 * already picked. Settings, the shared version values and MessageBox.Shown persist between tests.
 * Assertions therefore read only the last message shown, and the version test restores the minimum
 * in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ListwareForArcGis.Components.Personator;
using ListwareForArcGis.Properties;
using Xunit;

namespace ListwareForArcGis.Tests
{
    public class WizardTests
    {
        [Fact]
        public void ConfigDamlRegistersTheModuleAndTheWizard()
        {
            Assert.IsType<Module1>(Module1.Current);
            // The module found by its registered ID must be the same instance as Module1.Current,
            // so registration and the singleton agree.
            Assert.Same(Module1.Current, FrameworkApplication.FindModule("ListwareForArcGis_Module"));

            // The wizard opens for chosen data but refuses to open once the customer ID is empty.
            Assert.True(FrameworkApplication.ShowWizard(Host.WizardId, Host.Chosen()));
            PersonatorWizardData noCustomer = Host.Chosen();
            noCustomer.CustomerID = "";
            Assert.False(FrameworkApplication.ShowWizard(Host.WizardId, noCustomer));
        }

        [Fact]
        public async Task SetUpOffersTheLayersFieldsAndRestoresOnlySavedColumnsItStillHas()
        {
            FeatureLayer layer = Host.Layer(3, 2);
            Settings.Default.License = "saved-licence";
            Settings.Default.Pers_InputColumnAddr1 = "Addr";
            Settings.Default.Pers_InputColumnCity = "Town";

            // The list holding one empty string supplies the blank first choice that leads
            // ColumnsToChoose.
            PersonatorWizardData data = await new PersonatorWizard().InitializeWizardAsync(layer, new List<long>(), new List<string> { "" });

            Assert.True(data.ShouldRun);
            Assert.Equal(new[] { "", "OBJECTID", "Addr", "City", "State", "Zip" }, data.ColumnsToChoose);
            Assert.Equal(new long[] { 1, 2 }, data.SelectedObjectIDs);
            Assert.Equal("OBJECTID", data.SourceObjectIdName);
            // Saved column choices come back only when the layer still has that field: Addr exists
            // and is restored, while the saved Town does not, so the city column stays null.
            Assert.Equal("Addr", data.InputColumnAddr1);
            Assert.Null(data.InputColumnCity);
            Assert.Equal("saved-licence", data.License);
            // The licence is restored from settings, but the customer ID starts empty until a
            // lookup fills it.
            Assert.Equal("", data.CustomerID);
        }

        [Fact]
        public async Task SetUpStopsOnAnEmptySelectionOrAMandatoryUpdate()
        {
            FeatureLayer layer = Host.Layer(3, 0);
            // With no rows selected the set-up stops and names the layer in its message.
            Assert.False((await new PersonatorWizard().InitializeWizardAsync(layer, new List<long>(), new List<string> { "" })).ShouldRun);
            Assert.Equal("No records selected for Parcels.", MessageBox.Shown.Last());

            layer.Select(new long[] { 1 });
            // A minimum far above the add-in's version forces the mandatory-update path.
            ListwareServices.Program.MinimumVersion = "99.0";
            try
            {
                Assert.False((await new PersonatorWizard().InitializeWizardAsync(layer, new List<long>(), new List<string> { "" })).ShouldRun);
                Assert.StartsWith("The version of the Listware Add-in must be updated", MessageBox.Shown.Last());
            }
            finally
            {
                ListwareServices.Program.MinimumVersion = "1.0.0.0";
            }
        }

        [Fact]
        public void InputColumnsNeedAnAddressLineAndCityWithStateOrAPostalCode()
        {
            var step = new StepInputColumns { WizardContent = new PersonatorWizardData { InputColumnAddr1 = "Addr", InputColumnPostalCode = "Zip" } };
            Assert.True(step.IsValid);
            step.WizardContent = new PersonatorWizardData { InputColumnAddr1 = "Addr", InputColumnCity = "City" };
            Assert.False(step.IsValid);
            step.WizardContent = new PersonatorWizardData { InputColumnAddr2 = "Addr", InputColumnCity = "City", InputColumnState = "State" };
            Assert.True(step.IsValid);
        }

        [Fact]
        public void OutputColumnsNeedOneOutput()
        {
            var step = new StepOutputColumns { WizardContent = new PersonatorWizardData() };
            Assert.False(step.IsValid);
            // Any one output flag, here the result codes, makes the step valid.
            step.WizardContent.OutputColumnResultCodes = true;
            Assert.True(step.IsValid);
        }

        [Fact]
        public void ReviewIsValidOnceCurrentAndLicenceOnlyWithACustomerId()
        {
            var review = new StepReviewSettings();
            // The review step becomes valid only once it is the current page, and the licence step
            // only once a customer ID is present.
            Assert.False(review.IsValid);
            review.IsCurrentPage = true;
            Assert.True(review.IsValid);

            var licence = new StepCleansingOperations { WizardContent = new PersonatorWizardData { CustomerID = "" } };
            Assert.False(licence.IsValid);
            licence.WizardContent.CustomerID = "C1";
            Assert.True(licence.IsValid);
        }

        [Fact]
        public async Task FinishSavesTheChoicesWritesEachAnswerToANewTableAndJoinsIt()
        {
            // A layer of 230 rows with 205 selected checks that only the selected rows are
            // written.
            FeatureLayer layer = Host.Layer(230, 205);
            PersonatorWizardData data = Host.Chosen();
            data.SelectedObjectIDs = layer.GetSelection().GetObjectIDs();
            var wizard = new PersonatorWizard();

            wizard.SaveUserSettings(data);
            string name = await wizard.DoTheProcessingAsync(new CancelableProgressorSource(null), layer, data);
            // DisplayNewTable is private, so it is called by reflection to open the new table
            // after processing.
            typeof(PersonatorWizard).GetMethod("DisplayNewTable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(wizard, new object[] { name });

            Assert.Equal("Parcels_MD_Listware_1", name);
            Table table = Host.Gdb.OpenDataset<Table>(name);
            // The table holds the ID field used to join back to the layer, then one field per
            // chosen output, in that order.
            Assert.Equal(new[] { "OBJECTID", "md_ObjectID_1", "md_Address1", "md_Suite", "md_PostalCode", "md_MAK", "md_BaseMAK" }, table.Fields.Select(f => f.Name));
            Assert.Equal(205, table.Rows.Count);
            Assert.Equal(205, data.RowsProcessed);
            Assert.True(data.ShouldRun);
            // Row 150 is found by its source ID, and the expected values carry that same number,
            // so a row paired with the wrong answer would fail here; MAK must be ten digits and
            // differ from the base MAK.
            Row row = table.Rows.Single(r => (long)r["md_ObjectID_1"] == 150);
            Assert.Equal("150 MAIN ST", row["md_Address1"]);
            Assert.Equal("APT 150", row["md_Suite"]);
            Assert.Equal("62704", row["md_PostalCode"]);
            Assert.Matches("^[0-9]{10}$", (string)row["md_MAK"]);
            Assert.NotEqual(row["md_MAK"], row["md_BaseMAK"]);
            Assert.Equal(new[] { name }, layer.Joins);
            Assert.Equal(name, FrameworkApplication.Panes.OpenedTable.Name);

            // Reloading settings from storage proves that SaveUserSettings persisted the choices
            // rather than only holding them in memory.
            Settings.Default.Reload();
            Assert.Equal("Zip", Settings.Default.Pers_InputColumnPostalCode);
            Assert.True(Settings.Default.Pers_OutputColumnMAK);
            Assert.False(Settings.Default.Pers_OutputColumnCity);
        }

        [Fact]
        public async Task ARefusedBatchAFailedRowReadOrNoGeodatabaseIsShownAndLeavesTheRunUnfinished()
        {
            FeatureLayer layer = Host.Layer(3, 3);
            PersonatorWizardData data = Host.Chosen();
            // An empty licence makes the service refuse the whole batch, so the new table stays
            // empty, nothing counts as processed and ShouldRun is cleared.
            data.License = "";
            data.SelectedObjectIDs = layer.GetSelection().GetObjectIDs();

            string name = await new PersonatorWizard().DoTheProcessingAsync(new CancelableProgressorSource(null), layer, data);

            Assert.Empty(Host.Gdb.OpenDataset<Table>(name).Rows);
            Assert.Equal(0, data.RowsProcessed);
            Assert.Equal("A batch of 3 rows was not processed: No CustomerID was given.", MessageBox.Shown.Last());
            Assert.False(data.ShouldRun);

            data = Host.Chosen();
            // Town is not a field of the layer, so reading it from a row fails, the error is shown
            // and the run is marked unfinished.
            data.InputColumnCity = "Town";
            data.SelectedObjectIDs = layer.GetSelection().GetObjectIDs();
            await new PersonatorWizard().DoTheProcessingAsync(new CancelableProgressorSource(null), layer, data);
            Assert.StartsWith("Exception caught while processing the rows: ", MessageBox.Shown.Last());
            Assert.False(data.ShouldRun);

            // A new empty project has no geodatabase, so the run fails before any rows are read
            // and shows the outer processing message.
            ArcGIS.Desktop.Core.Project.Current = new ArcGIS.Desktop.Core.Project();
            data = Host.Chosen();
            data.SelectedObjectIDs = layer.GetSelection().GetObjectIDs();
            await new PersonatorWizard().DoTheProcessingAsync(new CancelableProgressorSource(null), layer, data);
            Assert.StartsWith("Exception caught while processing: ", MessageBox.Shown.Last());
            Assert.False(data.ShouldRun);
        }
    }
}
