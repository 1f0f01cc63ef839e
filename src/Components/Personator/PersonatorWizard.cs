/*
 * Sends name and address fields from the selected rows of an ArcGIS Pro feature layer to a remote
 * service in batches, and stores the answers in a new geodatabase table that is then joined back
 * to the layer. OnClick checks the active map and layer. InitializeWizardAsync then gathers the
 * selected object IDs, field names, saved settings and credit figures into a PersonatorWizardData,
 * which the wizard edits. Once the wizard finishes, the settings are saved and
 * DoTheProcessingAsync builds the table, adds the chosen output fields, streams rows through
 * ReadAndProcessDataAsync, ProcessARow and CallPersonatorAsync, and adds the join. The
 * PersonatorWizardData object carries state through every step, and its ShouldRun flag records
 * whether a step stopped the run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Editing.Attributes;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ListwareForArcGis.MDServices.TokenServer;
using static Utility;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace ListwareForArcGis.Components.Personator
{
    /// <summary>
    /// Toolbar button whose OnClick drives the whole flow; every other member is a helper for it,
    /// and the map and geodatabase work runs inside QueuedTask.Run.
    /// </summary>
    class PersonatorWizard : Button
    {
        /// <summary>
        /// Because this is async void, an exception that escapes here reaches no caller, so the
        /// helpers catch their own errors and report failure through ShouldRun.
        /// </summary>
        protected override async void OnClick()
        {
            List<string> columnsToChoose = new List<string>();
            // The blank first entry stays ahead of the field names that InitializeWizardAsync
            // appends, which gives the wizard a choice that means no column; GetRequestFieldValue
            // turns an empty column name into null.
            columnsToChoose.Add("");
            List<long> selectedIds = new List<long>();
            FeatureLayer? selectedFeatureLayer = null;
            // Set inside the queued lambda and read after the await, so any failed check there
            // ends the click before the wizard opens.
            bool shouldRun = true;
            PersonatorWizardData personatorWizardData = new PersonatorWizardData();

            // With canCancel false, this dialog only shows progress while the initialization task
            // runs.
            var progressDialog = new ProgressDialog("Initializing...",
                                                    canCancel: false);
            var progressSource = new ProgressorSource(progressDialog);

            await QueuedTask.Run(async () =>
            {
                // Each failed check shows a message and returns from the lambda only; shouldRun
                // carries the outcome out to the code after the await.
                if (MapView.Active == null)
                {
                    MessageBox.Show("No MapView currently active.",
                                    "Norvira Listware");
                    shouldRun = false;
                    return;
                }
                if (MapView.Active.GetSelectedLayers().Count == 0)
                {
                    MessageBox.Show(
                        "A layer in the Contents pane must be selected to run Norvira Listware.",
                        "Norvira Listware");

                    shouldRun = false;
                    return;
                }
                //Ensure one feature layer is selected.
                var featLayer = MapView.Active.GetSelectedLayers().First() as FeatureLayer;
                // Only the first selected item in the Contents pane is used, and the run stops if
                // it is any kind of layer other than a feature layer.
                if (featLayer is null)
                {
                    MessageBox.Show(
                        "A feature layer in the Contents pane must be selected to run Norvira Listware.",
                        "Norvira Listware");
                    shouldRun = false;
                    return;
                }

                selectedFeatureLayer = featLayer;
                // The returned object replaces the empty instance created above; columnsToChoose
                // is filled in place, while the selected IDs arrive through SelectedObjectIDs.
                personatorWizardData = await InitializeWizardAsync(selectedFeatureLayer, selectedIds, columnsToChoose);
                if (!personatorWizardData.ShouldRun)
                    shouldRun = false;
            }, progressSource.Progressor);

            if (!shouldRun)
                return;

            // The wizard edits personatorWizardData directly, and any result other than true skips
            // saving and processing altogether.
            bool? result = FrameworkApplication.ShowWizard("ListwareForArcGis_Module_PersonatorWizard", personatorWizardData);
            if( result == true ) //Finished
            {
                // Settings are saved before processing starts, so the user's choices persist even
                // if the run later fails.
                SaveUserSettings(personatorWizardData);

                // One progress step for each full 100 selected rows plus six for the fixed stages;
                // for 250 selected rows this is 250/100 + 6 = 8, and DoTheProcessingAsync sets the
                // same Max again.
                uint maxProgress = (uint)((personatorWizardData.SelectedObjectIDs.Count / 100) + 6);
                // This cancelable source lets ReadAndProcessDataAsync stop between rows when
                // cancellation is requested.
                var progDialog = new ProgressDialog("Processing...", "Canceled", maxProgress, false);
                var canProgSource = new CancelableProgressorSource(progDialog);


                // DisplayNewTable runs before ShouldRun is checked, so the table pane still opens
                // after a partial run as long as the returned name matches a standalone table in
                // the active map.
                DisplayNewTable(await DoTheProcessingAsync(canProgSource, selectedFeatureLayer, personatorWizardData));
                // A failed run stops here, without refreshing the credits or showing the
                // completion window.
                if (!personatorWizardData.ShouldRun)
                    return;

                //Get the customer info again so it updates the credit count for the table/map notes
                QueryCustomerInfo.QueryCustomerInfoResp? customerInfo = await GetCustomerInfoResp(personatorWizardData.License);
                // An empty Result counts as success; otherwise the figures from
                // InitializeWizardAsync stay. Usage is now estimated from RowsProcessed, which
                // counts the rows actually written rather than the rows selected.
                if (customerInfo != null && customerInfo.Result == "")
                {
                    personatorWizardData.CreditBalance = customerInfo.TotalCredits;
                    personatorWizardData.CreditUsage = customerInfo.EstimateCreditUsage(personatorWizardData.RowsProcessed);
                }

                //Show Done processing window with credit counts
                ProcessComplete processComplete = new ProcessComplete();
                // Making the main application window the owner keeps this modal window in front of
                // it.
                processComplete.Owner = Application.Current.MainWindow;
                // The handler clears the local reference when the window closes, and ShowDialog
                // blocks until then.
                EventHandler handler = null;
                handler = delegate
                {
                    processComplete = null;
                };
                processComplete.Closed += handler;
                // The completion window binds to the same data object and reads the credit figures
                // set above.
                processComplete.DataContext = personatorWizardData;
                processComplete.ShowDialog();
            }//Close wizard
        }


        /// <summary>
        /// Builds the data object that the wizard binds to. A mandatory update returns early with
        /// ShouldRun false. Otherwise the layer schema, the selection and the customer info are
        /// read inside QueuedTask.Run, and every exit from that lambda leaves the same object with
        /// its flag set.
        /// </summary>
        internal async Task<PersonatorWizardData> InitializeWizardAsync(FeatureLayer selectedFeatureLayer, List<long> selectedIds, List<string> columnsToChoose)
        {
            PersonatorWizardData personatorWizardData = new PersonatorWizardData();
            // IsVersionGood returns a pair: Item1 means a mandatory update and Item2 a recommended
            // one.
            var versionResult = await QueryVersionUpdate.IsVersionGood();
            bool mandatoryUpdate = versionResult.Item1;
            bool recommendedUpdate = versionResult.Item2;

            if (mandatoryUpdate)
            {
                MessageBox.Show("The version of the Listware Add-in must be updated before continuing.",
                    "Norvira Listware");
                personatorWizardData.ShouldRun = false;
                return personatorWizardData;
            }

            if (recommendedUpdate)
            {
                MessageBox.Show("There is a newer version of the Listware Add-in. It is recommended that you exit and update to the latest version, but it is not mandatory.",
                    "Norvira Listware");
                personatorWizardData.ShouldRun = false;
            }

            var license = Properties.Settings.Default.License; // Retrieve license from user settings

            // From here on, only failures inside the queued task clear the flag.
            personatorWizardData.ShouldRun = true;
            await QueuedTask.Run(async () =>
            {
                try
                {
                    //Load iterator
                    Inspector selectedInspector = new Inspector();
                    // LoadSchema reads the layer's fields without loading any feature, so the
                    // inspector can be iterated for field names, and its ObjectIDAttribute names
                    // the field used later to read each row and to build the join.
                    selectedInspector.LoadSchema(selectedFeatureLayer);
                    ArcGIS.Desktop.Editing.Attributes.Attribute objectIDAttribute = selectedInspector.ObjectIDAttribute;
                    personatorWizardData.SourceObjectIdName = objectIDAttribute.FieldName;

                    // The count of this selection sizes the credit estimate and, through
                    // SelectedObjectIDs, the progress maximum.
                    var selectedSet = selectedFeatureLayer.GetSelection().GetObjectIDs();
                    int selectedCount = selectedSet.Count;
                    if (selectedCount == 0)
                    {
                        MessageBox.Show("No records selected for " + selectedFeatureLayer.Name + ".",
                                        "Norvira Listware");
                        personatorWizardData.ShouldRun = false;
                        return;
                    }
                    // This gives the parameter a new list, and that same list is stored in
                    // SelectedObjectIDs below.
                    selectedIds = selectedSet.ToList();

                    // Every schema field is offered as a choice, including the object ID field
                    // itself.
                    foreach (ArcGIS.Desktop.Editing.Attributes.Attribute att in selectedInspector)
                        columnsToChoose.Add(att.FieldName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Exception caught while trying to initialize: " + ex.Message);
                    personatorWizardData.ShouldRun = false;
                    return;
                }

                // These defaults stay when the customer query returns null or a non-empty Result,
                // which leaves both credit values at 0, so the shortage warning below is not shown
                // in that case.
                string customerId = string.Empty;
                long creditBalance = 0;
                long creditUsage = 0;

                QueryCustomerInfo.QueryCustomerInfoResp? customerInfo = await GetCustomerInfoResp(license);
                if (customerInfo != null && customerInfo.Result == "")
                {
                    customerId = customerInfo.CustomerId;
                    creditBalance = customerInfo.TotalCredits;
                    // Usage is estimated here from the number of selected rows, not from the rows
                    // that will later be written.
                    creditUsage = customerInfo.EstimateCreditUsage(selectedIds.Count);
                }

                // This is only a warning: ShouldRun is left unchanged, so the wizard still opens.
                if (creditBalance < creditUsage)
                    MessageBox.Show("You do not have enough credits to process. Please purchase more credits before continuing.",
                                    "Warning");

                personatorWizardData.ColumnsToChoose = columnsToChoose;
                personatorWizardData.SelectedObjectIDs = selectedIds;
                personatorWizardData.License = license;
                personatorWizardData.CustomerID = customerId;
                personatorWizardData.CreditBalance = creditBalance;
                personatorWizardData.CreditUsage = creditUsage;
                // A saved input column is restored only when the list offered for this layer still
                // contains that name; otherwise it is null. A saved empty string matches the blank
                // entry and is kept.
                personatorWizardData.InputColumnAddr1 = columnsToChoose.Contains(Properties.Settings.Default.Pers_InputColumnAddr1) ? Properties.Settings.Default.Pers_InputColumnAddr1 : null;
                personatorWizardData.InputColumnAddr2 = columnsToChoose.Contains(Properties.Settings.Default.Pers_InputColumnAddr2) ? Properties.Settings.Default.Pers_InputColumnAddr2 : null;
                personatorWizardData.InputColumnCity = columnsToChoose.Contains(Properties.Settings.Default.Pers_InputColumnCity) ? Properties.Settings.Default.Pers_InputColumnCity : null;
                personatorWizardData.InputColumnFullName = columnsToChoose.Contains(Properties.Settings.Default.Pers_InputColumnFullName) ? Properties.Settings.Default.Pers_InputColumnFullName : null;
                personatorWizardData.InputColumnLastName = columnsToChoose.Contains(Properties.Settings.Default.Pers_InputColumnLastName) ? Properties.Settings.Default.Pers_InputColumnLastName : null;
                personatorWizardData.InputColumnState = columnsToChoose.Contains(Properties.Settings.Default.Pers_InputColumnState) ? Properties.Settings.Default.Pers_InputColumnState : null;
                personatorWizardData.InputColumnPostalCode = columnsToChoose.Contains(Properties.Settings.Default.Pers_InputColumnPostalCode) ? Properties.Settings.Default.Pers_InputColumnPostalCode : null;
                // The output flags are copied as saved, with no check against the layer, because
                // they choose columns of the new table and not of the source.
                personatorWizardData.OutputColumnAddress1 = Properties.Settings.Default.Pers_OutputColumnAddress1;
                personatorWizardData.OutputColumnAddress2 = Properties.Settings.Default.Pers_OutputColumnAddress2;
                personatorWizardData.OutputColumnSuite = Properties.Settings.Default.Pers_OutputColumnSuite;
                personatorWizardData.OutputColumnCity = Properties.Settings.Default.Pers_OutputColumnCity;
                personatorWizardData.OutputColumnState = Properties.Settings.Default.Pers_OutputColumnState;
                personatorWizardData.OutputColumnPostalCode = Properties.Settings.Default.Pers_OutputColumnPostalCode;
                personatorWizardData.OutputColumnMAK = Properties.Settings.Default.Pers_OutputColumnMAK;
                personatorWizardData.OutputColumnResultCodes = Properties.Settings.Default.Pers_OutputColumnResultCodes;
            });

            return personatorWizardData;
        }

        /// <summary>
        /// Looks up the name among the active map's standalone tables and opens a table pane
        /// showing all records. An empty name or no match does nothing, and MapView.Active must be
        /// non-null when a name is given.
        /// </summary>
        private void DisplayNewTable( string newTableName )
        {
            if (string.IsNullOrEmpty(newTableName))
                return;

            var newTable = MapView.Active.Map.StandaloneTables.FirstOrDefault(t => t.Name == newTableName);
            if (newTable != null)
            {
                // Open the table pane to show the new table.
                FrameworkApplication.Panes.OpenTablePane(newTable, TableViewMode.eAllRecords);
            }
        }

        /// <summary>
        /// Writes every wizard choice back to the user settings and saves them, so that
        /// InitializeWizardAsync can restore them on the next run.
        /// </summary>
        internal void SaveUserSettings(PersonatorWizardData personatorWizardData)
        {
            // Save the user settings
            Properties.Settings.Default.License = personatorWizardData.License;
            Properties.Settings.Default.Pers_InputColumnAddr1 = personatorWizardData.InputColumnAddr1;
            Properties.Settings.Default.Pers_InputColumnAddr2 = personatorWizardData.InputColumnAddr2;
            Properties.Settings.Default.Pers_InputColumnCity = personatorWizardData.InputColumnCity;
            Properties.Settings.Default.Pers_InputColumnState = personatorWizardData.InputColumnState;
            Properties.Settings.Default.Pers_InputColumnPostalCode = personatorWizardData.InputColumnPostalCode;
            Properties.Settings.Default.Pers_InputColumnFullName = personatorWizardData.InputColumnFullName;
            Properties.Settings.Default.Pers_InputColumnLastName = personatorWizardData.InputColumnLastName;
            Properties.Settings.Default.Pers_OutputColumnAddress1 = personatorWizardData.OutputColumnAddress1;
            Properties.Settings.Default.Pers_OutputColumnAddress2 = personatorWizardData.OutputColumnAddress2;
            Properties.Settings.Default.Pers_OutputColumnSuite = personatorWizardData.OutputColumnSuite;
            Properties.Settings.Default.Pers_OutputColumnCity = personatorWizardData.OutputColumnCity;
            Properties.Settings.Default.Pers_OutputColumnState = personatorWizardData.OutputColumnState;
            Properties.Settings.Default.Pers_OutputColumnPostalCode = personatorWizardData.OutputColumnPostalCode;
            Properties.Settings.Default.Pers_OutputColumnMAK = personatorWizardData.OutputColumnMAK;
            Properties.Settings.Default.Pers_OutputColumnResultCodes = personatorWizardData.OutputColumnResultCodes;

            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Runs four stages in order: build the table, add the output fields, process the selected
        /// rows, and add the join. The table name is kept as soon as it is chosen, so a failure in
        /// a later stage still returns it, and null comes back only when no name was obtained. Any
        /// failure clears ShouldRun.
        /// </summary>
        internal async Task<string?> DoTheProcessingAsync(CancelableProgressorSource cps, FeatureLayer featLayer, PersonatorWizardData personatorWizardData)
        {
            string? rtnVal = null;

            await QueuedTask.Run(async () =>
            {
                // Uses the same formula as OnClick. Each stage adds one to Value and reports
                // Value*100/Max as an integer percent; with Max 8, the first step shows 1*100/8 =
                // 12 %.
                cps.Progressor.Max = (uint)((personatorWizardData.SelectedObjectIDs.Count / 100) + 6);
                ++cps.Progressor.Value;
                cps.Progressor.Status = (cps.Progressor.Value * 100 / cps.Progressor.Max).ToString() + " % Completed";
                cps.Progressor.Message = "Building the Norvira table...";
                personatorWizardData.RowsProcessed = 0;

                // When the project has no geodatabase, both values are null. The code below then
                // throws, and the catch shows the error and ends the run unfinished.
                var (datastore, geodatabase) = GetGeodatabaseFromProject();

                try
                {
                    // The using disposes the layer's table handle whether the stages finish or
                    // throw; the finally below then disposes the geodatabase handles.
                    using (Table attributesTable = featLayer.GetTable())
                    {
                        //Get new table name and OID field name
                        TableUtility tableUtility = new TableUtility();
                        // GetNewTableName returns both the table name and the name of the column
                        // that will hold the source object IDs; that column becomes the join key.
                        var (newTableName, newMdObjectIdFieldName) = tableUtility.GetNewTableName(geodatabase, featLayer.Name);

                        rtnVal = newTableName;

                        //Get the list of fields from the current layer
                        var inspector = new Inspector();
                        inspector.LoadSchema(featLayer);

                        //Create the new table
                        if (!await tableUtility.BuildTable(featLayer, newTableName))
                        {
                            personatorWizardData.ShouldRun = false;
                            return;
                        }
                        ++cps.Progressor.Value;
                        cps.Progressor.Status = (cps.Progressor.Value * 100 / cps.Progressor.Max).ToString() + " % Completed";
                        cps.Progressor.Message = "Adding the Norvira columns...";
                        // AddFieldsAsync runs a geoprocessing tool on the new table by name and
                        // shows its own message on failure, so only the flag is set here.
                        if (!await AddFieldsAsync(tableUtility, newTableName, newMdObjectIdFieldName, personatorWizardData))
                        {
                            personatorWizardData.ShouldRun = false;
                            return;
                        }
                        ++cps.Progressor.Value;
                        cps.Progressor.Status = (cps.Progressor.Value * 100 / cps.Progressor.Max).ToString() + " % Completed";
                        cps.Progressor.Message = "Processing the selected data...";
                        // ReadAndProcessDataAsync catches its own errors and only clears
                        // ShouldRun, so the join below is still added after a partial run.
                        await ReadAndProcessDataAsync(cps, featLayer, personatorWizardData, geodatabase, newTableName, newMdObjectIdFieldName, inspector);
                        ++cps.Progressor.Value;
                        cps.Progressor.Status = (cps.Progressor.Value * 100 / cps.Progressor.Max).ToString() + " % Completed";
                        cps.Progressor.Message = "Joining the new data...";
                        // Joins the new table to the layer, matching the new object ID column to
                        // the layer's object ID field.
                        await tableUtility.AddJoinAsync(geodatabase, newTableName, newMdObjectIdFieldName, personatorWizardData.SourceObjectIdName, featLayer.Name);
                    }
                }

                catch (Exception ex)
                {
                    // The error is logged and shown, and the name already stored in rtnVal is
                    // still returned to OnClick.
                    Logging.LogError("An error occurred processing the data.", ex);
                    MessageBox.Show("Exception caught while processing: " + ex.Message, "Norvira Listware");
                    personatorWizardData.ShouldRun = false;
                    return;
                }
                finally
                {
                    // GetGeodatabaseFromProject hands both handles to this method, and they are
                    // disposed here on every path, including the early returns inside the try.
                    if (geodatabase != null)
                        geodatabase.Dispose();
                    if(datastore != null)
                        datastore.Dispose();
                }
                

            }, cps.Progressor);
            return rtnVal;
        }


        /// <summary>
        /// Reads the layer's current selection with a cursor, turns each row into a request record,
        /// and sends the records in batches of 100, writing the answers through one insert cursor
        /// and one reused row buffer. For 250 selected rows, calls go out at rows 100 and 200, and
        /// the last 50 go in the leftover call after the loop.
        /// </summary>
        private async Task ReadAndProcessDataAsync(CancelableProgressorSource cps, FeatureLayer featLayer, PersonatorWizardData personatorWizardData, Geodatabase geodatabase, string newTableName, string newMdObjectIdFieldName, Inspector inspector)
        {
            // A cancel requested before this point skips all reading.
            bool bCancelled = cps.CancellationTokenSource.IsCancellationRequested;
            if (bCancelled)
                return;

            //Create the in memory DataTable
            DataTable dataTable = CreateTempDataTable(inspector, newMdObjectIdFieldName);

            //Open new table for read/write and insert the data
            try
            {
                using (Table newTable = geodatabase.OpenDataset<Table>(newTableName))
                {
                    using (InsertCursor insertCursor = newTable.CreateInsertCursor())
                    {
                        using (RowBuffer newRowBuffer = newTable.CreateRowBuffer())
                        {
                            try
                            {
                                //Based on the selection, create a row cursor and iterate through.
                                using (Selection sel = featLayer.GetSelection())
                                {
                                    // The second argument asks for a recycling cursor, which
                                    // reuses one row object across MoveNext calls, so ProcessARow
                                    // copies each row's values before the cursor moves on.
                                    using (RowCursor rowCursor = sel.Search(null, true))
                                    {
                                        int count = 0;

                                        PersonatorInterface.Request personatorRequest = new PersonatorInterface.Request();
                                        // The license string is sent as the customer ID.
                                        personatorRequest.CustomerID = personatorWizardData.License;
                                        personatorRequest.Actions = "Check";
                                        personatorRequest.TransmissionReference = TransmissionReference.GetString();
                                        personatorRequest.Columns = GetOutputColumnNames(personatorWizardData);

                                        List<PersonatorInterface.Requestrecord> requestRecords = new List<PersonatorInterface.Requestrecord>();


                                        // requestRecords and personatorRequest.Records are one and
                                        // the same list: ProcessARow adds to it, and
                                        // CallPersonatorAsync clears it through the request after
                                        // each call, so its Count after the loop is exactly the
                                        // leftover batch.
                                        personatorRequest.Records = requestRecords;

                                        while (rowCursor.MoveNext())
                                        {
                                            // Cancellation is checked before each row, and records
                                            // already queued in a partial batch are not sent once
                                            // it is set.
                                            if (cps.CancellationTokenSource.IsCancellationRequested)
                                            {
                                                bCancelled = true;
                                                break;
                                            }

                                            // The row is disposed right after ProcessARow, which
                                            // is why its values must be read there.
                                            using (var row = rowCursor.Current)
                                            {
                                                ProcessARow(personatorWizardData, inspector, newMdObjectIdFieldName, dataTable, requestRecords, row);
                                            } //end using

                                            //Every 100 rows, give some information to the user.
                                            if (++count % 100 == 0)
                                            {
                                                // The check runs after the row is queued, so the
                                                // batch sent here always holds exactly 100 records,
                                                // at counts 100, 200 and so on.
                                                ++cps.Progressor.Value;
                                                cps.Progressor.Status = (cps.Progressor.Value * 100 / cps.Progressor.Max).ToString() + " % Completed";
                                                cps.Progressor.Message = "Processing rows " + count.ToString() + " of " + personatorWizardData.SelectedObjectIDs.Count.ToString();
                                                await CallPersonatorAsync(personatorWizardData, personatorRequest, dataTable, newMdObjectIdFieldName, insertCursor, newRowBuffer);

                                            }
                                        } //end while

                                        //Any leftover records.
                                        if (!bCancelled && requestRecords.Count > 0)
                                        {
                                            // Sends the final partial batch of 1 to 99 records; it
                                            // is skipped after a cancel, or when the count was an
                                            // exact multiple of 100.
                                            ++cps.Progressor.Value;
                                            cps.Progressor.Status = (cps.Progressor.Value * 100 / cps.Progressor.Max).ToString() + " % Completed";
                                            cps.Progressor.Message = "Processing rows " + count.ToString() + " of " + personatorWizardData.SelectedObjectIDs.Count.ToString();
                                            await CallPersonatorAsync(personatorWizardData, personatorRequest, dataTable, newMdObjectIdFieldName, insertCursor, newRowBuffer);
                                        } //end if
                                    } //end using
                                } //end using
                            }
                            catch (Exception ex) 
                            {
                                // An error while reading or calling the service ends the loop, and
                                // control then reaches Flush, so rows already inserted are kept.
                                Logging.LogError("An error occurred calling processing the rows.", ex);
                                MessageBox.Show("Exception caught while processing the rows: " + ex.Message, "Norvira Listware");
                                personatorWizardData.ShouldRun = false;
                            }

                            // Flush writes the buffered inserts to the table before the buffer and
                            // cursor are disposed.
                            insertCursor.Flush();
                        } //end using

                    } //end using
                }//end using
            }
            catch (Exception ex)
            {
                // This outer catch covers opening the new table and creating the cursor or the row
                // buffer.
                Logging.LogError("An error occurred calling reading and processing the data.", ex);
                MessageBox.Show("Exception caught while reading and processing the data: " + ex.Message, "Norvira Listware");
                personatorWizardData.ShouldRun = false;
            }
        } //end method

        /// <summary>
        /// Copies one source row into a work DataRow keyed by its object ID and into a request
        /// record. The record's RecordID is that object ID as text, and CallPersonatorAsync parses
        /// it back to long to tie each answer to its row.
        /// </summary>
        private void ProcessARow(PersonatorWizardData personatorWizardData, Inspector inspector, string newObjectIdFieldName, DataTable dataTable, List<PersonatorInterface.Requestrecord> requestRecords, Row row)
        {
            //Maintain a client side work table
            DataRow dataRow = dataTable.NewRow();

            string recordId = row[personatorWizardData.SourceObjectIdName].ToString();
            // The text is converted to the long column type on assignment; because that column is
            // the primary key, the same ID twice in one batch makes Rows.Add throw, which
            // ReadAndProcessDataAsync catches.
            dataRow[newObjectIdFieldName] = recordId;

            //Add the row to the list
            PersonatorInterface.Requestrecord requestRecord = new PersonatorInterface.Requestrecord();
            requestRecord.RecordID = recordId;
            // Input columns that were never mapped give null fields in the request.
            requestRecord.FullName = GetRequestFieldValue(row, personatorWizardData.InputColumnFullName);
            requestRecord.LastName = GetRequestFieldValue(row, personatorWizardData.InputColumnLastName);
            requestRecord.AddressLine1 = GetRequestFieldValue(row, personatorWizardData.InputColumnAddr1);
            requestRecord.AddressLine2 = GetRequestFieldValue(row, personatorWizardData.InputColumnAddr2);
            requestRecord.City = GetRequestFieldValue(row, personatorWizardData.InputColumnCity);
            requestRecord.State = GetRequestFieldValue(row, personatorWizardData.InputColumnState);
            requestRecord.PostalCode = GetRequestFieldValue(row, personatorWizardData.InputColumnPostalCode);
            requestRecords.Add(requestRecord);

            dataTable.Rows.Add(dataRow);
        }

        /// <summary>
        /// Creates the temp in memory table keyed on the new object id column.
        /// </summary>
        /// <param name="inspector">Schema of the original selected data.</param>
        /// <param name="newMdObjectIdFieldName">Name of the object id column of the new table.</param>
        /// <returns>A work DataTable to maintain row results.</returns>
        DataTable CreateTempDataTable(Inspector inspector, string newMdObjectIdFieldName)
        {
            // The table's only column is the new object ID column, set as primary key;
            // CallPersonatorAsync clears its rows after every batch.
            DataTable workTable = new DataTable();
            try
            {
                System.Data.DataColumn newMdObjectIdColumn = new System.Data.DataColumn(newMdObjectIdFieldName, typeof(long));
                workTable.Columns.Add(newMdObjectIdColumn);
                workTable.PrimaryKey = new DataColumn[] { newMdObjectIdColumn };
            }
            catch (Exception ex)
            {
                // If setting up the column fails, the error is only logged, and the table is
                // returned without that key.
                Logging.LogError("An error occurred creating the standalone table.", ex);
            }
            return workTable;
        }

        /// <summary>
        /// Sends one batch and writes each answer as a new row. The call counts as successful only
        /// when TransmissionResults is present and blank after trimming; any other value, or no
        /// response at all, shows a message and clears ShouldRun without writing anything. The
        /// request list and the work table are cleared at the end in both cases.
        /// </summary>
        async Task CallPersonatorAsync(PersonatorWizardData personatorWizardData, PersonatorInterface.Request personatorRequest, DataTable dataTable, string newObjectIdFieldName,
            InsertCursor insertCursor, RowBuffer newRowBuffer)
        {
            PersonatorInterface.Response? personatorResponse = await UsPersonatorHelper.ProcessRequestAsync(personatorRequest);

            // Check if the personatorResponse is not null and TransmissionResults is empty or null
            if (personatorResponse != null && personatorResponse.TransmissionResults != null &&
                string.IsNullOrEmpty(personatorResponse.TransmissionResults.Trim()))
            {
                // Check for null Records and then process
                if (personatorResponse.Records?.Count > 0)
                {
                    foreach (PersonatorInterface.ResponseRecord responseRecord in personatorResponse.Records)
                    {
                        // Ensure RecordID is not null or empty before parsing
                        if (!string.IsNullOrEmpty(responseRecord.RecordID))
                        {
                            try
                            {
                                long recordId = 0;

                                // Ensure RecordID is a valid number
                                if (long.TryParse(responseRecord.RecordID, out recordId))
                                {
                                    // The row buffer is shared by all answers, so each field is
                                    // overwritten per record; a field is set only when its output
                                    // flag is on, which matches the columns AddFieldsAsync
                                    // created.
                                    newRowBuffer[newObjectIdFieldName] = recordId;

                                    // Conditional assignment based on user settings
                                    if (personatorWizardData.OutputColumnAddress1)
                                        newRowBuffer["md_Address1"] = responseRecord.AddressLine1;
                                    if (personatorWizardData.OutputColumnAddress2)
                                        newRowBuffer["md_Address2"] = responseRecord.AddressLine2;
                                    if (personatorWizardData.OutputColumnSuite)
                                        newRowBuffer["md_Suite"] = responseRecord.Suite;
                                    if (personatorWizardData.OutputColumnCity)
                                        newRowBuffer["md_City"] = responseRecord.City;
                                    if (personatorWizardData.OutputColumnState)
                                        newRowBuffer["md_State"] = responseRecord.State;
                                    if (personatorWizardData.OutputColumnPostalCode)
                                        newRowBuffer["md_PostalCode"] = responseRecord.PostalCode;
                                    if (personatorWizardData.OutputColumnMAK)
                                    {
                                        newRowBuffer["md_MAK"] = responseRecord.NorviraAddressKey;
                                        newRowBuffer["md_BaseMAK"] = responseRecord.NorviraAddressKeyBase;
                                    }
                                    if (personatorWizardData.OutputColumnResultCodes)
                                        newRowBuffer["md_CheckResults"] = responseRecord.Results;

                                    // Insert writes the buffer's current values as a new row;
                                    // RowsProcessed counts only successful inserts and drives the
                                    // final credit estimate in OnClick.
                                    insertCursor.Insert(newRowBuffer);
                                    ++personatorWizardData.RowsProcessed;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one answer is logged, and the loop moves on to the
                                // next answer.
                                Logging.LogError("An error occurred calling trying to write a row to the new table.", ex);
                            }
                        }
                    }
                }
            }
            else
            {
                // The batch is not written, and the run is reported unfinished.
                string message = "A batch of " + personatorRequest.Records.Count.ToString() + " rows was not processed: "
                    + (personatorResponse?.TransmissionResults ?? "No response from the service.");
                Logging.LogError(message, null);
                MessageBox.Show(message, "Norvira Listware");
                // Later batches are still sent; OnClick reads the flag once processing ends.
                personatorWizardData.ShouldRun = false;
            }

            // Clear the lists and data table for the next round of data
            personatorRequest.Records.Clear();
            // Clearing here empties the shared request list, so the next batch starts fresh and
            // the leftover check in ReadAndProcessDataAsync sees only new records.
            dataTable.Rows.Clear();
        }


        /// <summary>
        /// Convert a field value to string and nulls if needed.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="inputColumn"></param>
        /// <returns></returns>
        string GetRequestFieldValue(Row row, string inputColumn)
        {
            // A null or empty column name, including the wizard's blank choice, gives null without
            // reading the row.
            if (string.IsNullOrEmpty(inputColumn))
                return null;

            var rowValue = row[inputColumn];
            // Both DBNull and null give null, so the request field is null rather than empty text.
            if (rowValue is DBNull || rowValue == null)
                return null;
            return row[inputColumn].ToString();
        }

        /// <summary>
        /// Return a string of column names selected by the user to request from the service.
        /// </summary>
        /// <param name="personatorWizardData"></param>
        /// <returns></returns>
        string GetOutputColumnNames(PersonatorWizardData personatorWizardData)
        {
            // With Address1 and City on, the builder holds "AddressLine1,City," and the trailing
            // comma is then removed to give "AddressLine1,City"; with no flags on, an empty string
            // is returned.
            StringBuilder outputColumns = new StringBuilder();
            if (personatorWizardData.OutputColumnAddress1)
                outputColumns.Append("AddressLine1,");
            if (personatorWizardData.OutputColumnAddress2)
                outputColumns.Append("AddressLine2,");
            if (personatorWizardData.OutputColumnSuite)
                outputColumns.Append("Suite,");
            if (personatorWizardData.OutputColumnCity)
                outputColumns.Append("City,");
            if (personatorWizardData.OutputColumnState)
                outputColumns.Append("State,");
            if (personatorWizardData.OutputColumnPostalCode)
                outputColumns.Append("PostalCode,");
            if (personatorWizardData.OutputColumnMAK)
            {
                outputColumns.Append("NorviraAddressKey,");
                outputColumns.Append("NorviraAddressKeyBase,");
            }

            //Clip the last comma off
            if( outputColumns.Length > 0 )
                outputColumns.Remove(outputColumns.Length-1, 1);

            return outputColumns.ToString();
        }

        /// <summary>
        /// Returns the first project geodatabase item whose datastore is a Geodatabase, and both
        /// tuple members are then the same object. Unknown datastores and datastores that are not
        /// geodatabases are disposed and skipped. The caller owns the result and must dispose it,
        /// and with no match both members are null.
        /// </summary>
        public (Datastore datastore, Geodatabase geodatabase) GetGeodatabaseFromProject()
        {            
            foreach (var gdbItem in Project.Current.GetItems<GDBProjectItem>())
            {
                //Open the file geodatabase as a Datastore
                var datastore = gdbItem.GetDatastore();

                if (datastore is UnknownDatastore)
                {
                    datastore.Dispose();
                    continue;
                }

                Geodatabase? geodatabase = datastore as Geodatabase;
                if( geodatabase != null )
                    return (datastore, geodatabase);

                datastore.Dispose();
            }//end foreach

            return (null, null);
        }

        /// <summary>
        /// Builds one semicolon-separated field list for the AddFields tool: the big-integer join
        /// column comes first, then a 512-character text field for each output flag that is on,
        /// with two fields for MAK. With only City on, the list is the join column's definition,
        /// then ";", then the md_City definition. These names must match the ones
        /// CallPersonatorAsync writes.
        /// </summary>
        public async Task<bool> AddFieldsAsync(TableUtility tableUtility, string newTableName, string newMdObjectIdFieldName, PersonatorWizardData personatorWizardData)
        {
            StringBuilder sbAddFields = new StringBuilder();
            sbAddFields.Append(tableUtility.GetBigIntegerFieldDefinition(newMdObjectIdFieldName));
            if (personatorWizardData.OutputColumnAddress1)
                sbAddFields.Append(";" + tableUtility.GetStringFieldDefinition("md_Address1", 512));
            if (personatorWizardData.OutputColumnAddress2)
                sbAddFields.Append(";" + tableUtility.GetStringFieldDefinition("md_Address2", 512));
            if (personatorWizardData.OutputColumnSuite)
                sbAddFields.Append(";" + tableUtility.GetStringFieldDefinition("md_Suite", 512));
            if (personatorWizardData.OutputColumnCity)
                sbAddFields.Append(";" + tableUtility.GetStringFieldDefinition("md_City", 512));
            if (personatorWizardData.OutputColumnState)
                sbAddFields.Append(";" + tableUtility.GetStringFieldDefinition("md_State", 512));
            if (personatorWizardData.OutputColumnPostalCode)
                sbAddFields.Append(";" + tableUtility.GetStringFieldDefinition("md_PostalCode", 512));
            if (personatorWizardData.OutputColumnMAK)
            {
                sbAddFields.Append(";" + tableUtility.GetStringFieldDefinition("md_MAK", 512));
                sbAddFields.Append(";" + tableUtility.GetStringFieldDefinition("md_BaseMAK", 512));
            }
            if (personatorWizardData.OutputColumnResultCodes)
                sbAddFields.Append(";" + tableUtility.GetStringFieldDefinition("md_CheckResults", 512));

            // Code to add the new fields to the new table
            IReadOnlyList<string> parameter = Geoprocessing.MakeValueArray(newTableName, sbAddFields.ToString());

            // The flags add the tool's outputs to the map and refresh project items so the changed
            // table shows up; a failed result shows the tool's error text and returns false.
            IGPResult result = await Geoprocessing.ExecuteToolAsync("management.AddFields", parameter
                , null, null, null, GPExecuteToolFlags.AddOutputsToMap
                | GPExecuteToolFlags.RefreshProjectItems);
            if (result.IsFailed)
            {
                string sErrorMsg = GetErrorMessageFromResult(result);
                MessageBox.Show("Unable to modify schema and add fields. " + Environment.NewLine + sErrorMsg, "AddFieldsAsync");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queries customer info for the license with two fixed arguments; callers treat a null
        /// response or a non-empty Result as having no data.
        /// </summary>
        internal static async Task<QueryCustomerInfo.QueryCustomerInfoResp?> GetCustomerInfoResp(string license)
        {
            var customerInfo = new QueryCustomerInfo();
            return await customerInfo.GetJsonAsync(license, "2700", "pkgBorgCheck");
        } //end method

    }
}
