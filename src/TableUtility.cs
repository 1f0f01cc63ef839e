/*
 * Wraps ArcGIS Pro geoprocessing tools and geodatabase calls that create a table in the project's
 * default geodatabase, add LONG and TEXT fields to it, and join it to a feature layer or remove
 * that join. GetNewTableName uses TableExists to find a free table name and pairs it with an
 * ObjectID field name carrying the same suffix. That field name is the kind of join field
 * AddJoinAsync matches against the layer. Each tool wrapper runs with AddOutputsToMap and
 * RefreshProjectItems, shows a message box on failure, and returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Desktop.Mapping;
using System.Security.Cryptography;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Dialogs;

namespace ListwareForArcGis
{
    internal class TableUtility
    {
        public TableUtility()
        {

        }

        /// <summary>
        /// Runs CreateTable in the project's default geodatabase with no template and no
        /// configuration keyword.
        /// </summary>
        public async Task<bool> BuildTable(FeatureLayer featLayer, string newTableName)
        {
            IReadOnlyList<string> toolParams = Geoprocessing.MakeValueArray(
                Project.Current.DefaultGeodatabasePath, //Out path
                newTableName, //name
                null,//template
                null); //config keywords

            var gpResult = await ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("management.CreateTable", toolParams, null, null, null, ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.AddOutputsToMap | ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.RefreshProjectItems);
            if (gpResult.IsFailed)
            {
                string err = Utility.GetErrorMessageFromResult(gpResult);
                MessageBox.Show("Unable to create table in project workspace " + Environment.NewLine + err, "BuildJoinTable");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a space-separated field definition in which each '#' leaves that slot at its
        /// default.
        /// </summary>
        public string GetLongFieldDefinition(string fieldName)
        {
            return fieldName + " LONG # # # #";
        }
        public string GetBigIntegerFieldDefinition(string fieldName)
        {
            return fieldName + " BIGINTEGER # # # #";
        }
        /// <summary>
        /// Example: GetStringFieldDefinition("City", 50) gives "City TEXT # 50 # #", which puts the
        /// length in the fourth slot.
        /// </summary>
        public string GetStringFieldDefinition(string fieldName, int fieldLength)
        {
            return fieldName + " TEXT # " + fieldLength.ToString() + " # #";
        }

        /// <summary>
        /// Adds a LONG field that cannot hold nulls. Precision, scale, length, alias and domain are
        /// left unset.
        /// </summary>
        public async Task<bool> AddLongFieldAsync(string newTableName, string fieldName)
        {
            IReadOnlyList<string> toolParams = Geoprocessing.MakeValueArray(
                 newTableName,   // out_table
                    fieldName,        // field_name
                    "LONG",           // field_type
                    null,             // field_precision
                    null,             // field_scale
                    null,            // field_length
                    null,           // field_alias
                    "NON_NULLABLE",   // field_is_nullable
                    "NON_REQUIRED",   // field_is_required
                    null             // field_domain
                );

            var gpResult = await ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("management.AddField", toolParams, null, null, null, ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.AddOutputsToMap | ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.RefreshProjectItems);
            if (gpResult.IsFailed)
            {
                string err = Utility.GetErrorMessageFromResult(gpResult);
                MessageBox.Show("Unable to modify schema and add fields " + Environment.NewLine + err, "BuildJoinTable");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds a nullable TEXT field 512 characters long, whose alias is fieldDescription.
        /// </summary>
        public async Task<bool> AddStringFieldAsync(string newTableName, string fieldName, string fieldDescription)
        {
            IReadOnlyList<string> toolParams = Geoprocessing.MakeValueArray(
                 newTableName,     // out_table
                fieldName,        // field_name
                "TEXT",           // field_type
                null,             // field_precision (ignored for TEXT)
                null,             // field_scale (ignored for TEXT)
                512,             // field_length
                fieldDescription, // field_alias
                "NULLABLE",       // field_is_nullable
                "NON_REQUIRED",   // field_is_required
                null              // field_domain
                );

            var gpResult = await ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("management.AddField", toolParams, null, null, null, ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.AddOutputsToMap | ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.RefreshProjectItems);
            if (gpResult.IsFailed)
            {
                string err = Utility.GetErrorMessageFromResult(gpResult);
                MessageBox.Show("Unable to modify schema and add fields " + Environment.NewLine + err, "BuildJoinTable");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queues deletion of the named table on the given SchemaBuilder and applies it with Build.
        /// Any error, such as a table that does not exist, is swallowed, so the caller cannot tell
        /// whether the table is gone.
        /// </summary>
        private void DeleteTable(Geodatabase geodatabase, string newTableName, SchemaBuilder schemaBuilder)
        {
            try
            {
                var tableDef = geodatabase.GetDefinition<TableDefinition>(newTableName);
                var tableDescription = new TableDescription(newTableName, tableDef);
                schemaBuilder.Delete(tableDescription);
                schemaBuilder.Build();
            }
            catch (Exception)
            {
                // do nothing
            }
        }
        /// <summary>
        /// Tries suffixes 1, 2, 3 and so on until a name is free, and gives the ObjectID field the
        /// same suffix so the pair stays matched. Example: with Parcels_MD_Listware_1 taken and _2
        /// free, "Parcels" yields ("Parcels_MD_Listware_2", "md_ObjectID_2"). TableExists treats
        /// any error as absence, so a geodatabase that cannot be read stops at suffix 1.
        /// </summary>
        internal (string, string) GetNewTableName(Geodatabase geodatabase, string featureName)
        {
            int i = 1;
            string fullName = featureName + "_MD_Listware_" + i.ToString();
            string oidField = "md_ObjectID";
            while (TableExists(geodatabase, fullName))
            {
                i++;
                fullName = featureName + "_MD_Listware_" + i.ToString();
            }
            oidField = "md_ObjectID_" + i.ToString();

            return (fullName,  oidField);
        }

        /// <summary>
        /// A table counts as existing when its definition can be opened, and the definition is
        /// disposed at once. Any exception reads as false, not just a missing table.
        /// </summary>
        internal bool TableExists(Geodatabase geodatabase, string newTableName)
        {
            try
            {
                geodatabase.GetDefinition<TableDefinition>(newTableName).Dispose();
                return true;
            }
            catch (System.Exception eLog)
            {
                return false;
                // table does not exist
            }
        }

        /// <summary>
        /// Removes the join to newTableName from the layer called layerName.
        /// </summary>
        public async Task<bool> RemoveJoinAsync(Geodatabase geodatabase, string newTableName, string layerName)
        {
            IReadOnlyList<string> toolParams = Geoprocessing.MakeValueArray(
                 layerName,   // in_layer_or_view
                    newTableName);  // join_table

            var gpResult = await ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("management.RemoveJoin", toolParams, null, null, null, ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.AddOutputsToMap | ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.RefreshProjectItems);
            if (gpResult.IsFailed)
            {
                string err = Utility.GetErrorMessageFromResult(gpResult);
                MessageBox.Show("Unable to modify schema and remove existing Join " + Environment.NewLine + err, "RemoveJoinAsync");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Joins the layer to the table by matching the layer's SourceObjectIdName field with
        /// newMdObjectIdFieldName in the table. KEEP_ALL keeps every layer row even when no table
        /// row matches, and no index is built on the join fields.
        /// </summary>
        public async Task<bool> AddJoinAsync(Geodatabase geodatabase, string newTableName, string newMdObjectIdFieldName, string SourceObjectIdName, string layerName)
        {
            IReadOnlyList<string> toolParams = Geoprocessing.MakeValueArray(
                 layerName,                    // in_layer_or_view
                    SourceObjectIdName,       //in_field
                    newTableName,   // join_table
                    newMdObjectIdFieldName,             // join_field
                    "KEEP_ALL",                   // join_type
                    "NO_INDEX_JOIN_FIELDS",       // index_join_fields
                    null);                        // rebuild_index

            var gpResult = await ArcGIS.Desktop.Core.Geoprocessing.Geoprocessing.ExecuteToolAsync("management.AddJoin", toolParams, null, null, null, ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.AddOutputsToMap | ArcGIS.Desktop.Core.Geoprocessing.GPExecuteToolFlags.RefreshProjectItems);
            if (gpResult.IsFailed)
            {
                string err = Utility.GetErrorMessageFromResult(gpResult);
                MessageBox.Show("Unable to modify schema and add Join. " + Environment.NewLine + err, "AddJoinAsync");
                return false;
            }
            return true;
        }
    }
}
