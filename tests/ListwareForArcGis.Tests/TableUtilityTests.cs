/*
 * Tests the table helper that creates a result table beside a layer, adds fields to it, and joins
 * it to or removes it from that layer. The first test follows the normal path, and the second
 * checks that each step reports false when it fails.
 */
using System.Linq;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using Xunit;

namespace ListwareForArcGis.Tests
{
    public class TableUtilityTests
    {
        private const string NewTable = "Parcels_MD_Listware_1";

        [Fact]
        public async Task BuildsATableAddsFieldsAndJoinsItToTheLayer()
        {
            FeatureLayer layer = Host.Layer(2, 1);
            var tableUtility = new TableUtility();

            // The proposed name is the layer name plus the first unused numeric suffix, paired
            // with a matching ID field name, so once suffix 1 exists the next proposal is suffix
            // 2.
            Assert.Equal((NewTable, "md_ObjectID_1"), tableUtility.GetNewTableName(Host.Gdb, "Parcels"));
            Assert.True(await tableUtility.BuildTable(layer, NewTable));
            Assert.Equal(("Parcels_MD_Listware_2", "md_ObjectID_2"), tableUtility.GetNewTableName(Host.Gdb, "Parcels"));
            Assert.True(await tableUtility.AddLongFieldAsync(NewTable, "md_ObjectID_1"));
            Assert.True(await tableUtility.AddStringFieldAsync(NewTable, "md_City", "City"));
            // Fields appear in the order they were added, after the OBJECTID the table is created
            // with.
            Assert.Equal(new[] { "OBJECTID", "md_ObjectID_1", "md_City" }, Host.Gdb.OpenDataset<ArcGIS.Core.Data.Table>(NewTable).Fields.Select(f => f.Name));

            Assert.True(await tableUtility.AddJoinAsync(Host.Gdb, NewTable, "md_ObjectID_1", "OBJECTID", "Parcels"));
            Assert.Equal(new[] { NewTable }, layer.Joins);
            Assert.True(await tableUtility.RemoveJoinAsync(Host.Gdb, NewTable, "Parcels"));
            Assert.Empty(layer.Joins);
        }

        [Fact]
        public async Task AToolFailureIsShownAndReturnsFalse()
        {
            FeatureLayer layer = Host.Layer(1, 1);
            var tableUtility = new TableUtility();

            Assert.False(await tableUtility.AddStringFieldAsync("Missing", "md_City", "City"));
            // A failing field addition shows a message that names the missing table, rather than
            // throwing.
            Assert.StartsWith("Unable to modify schema and add fields", MessageBox.Shown.Last());
            Assert.Contains("Missing", MessageBox.Shown.Last());
            Assert.False(await tableUtility.BuildTable(layer, "Parcels"));
            Assert.False(await tableUtility.RemoveJoinAsync(Host.Gdb, "Parcels", "Parcels"));
            Assert.False(await tableUtility.AddJoinAsync(Host.Gdb, "Parcels", "md_ObjectID_1", "OBJECTID", "Parcels"));
        }
    }
}
