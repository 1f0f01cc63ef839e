/*
 * Serializes the product code and Utility.GetVersion() into a JSON object with product and version
 * members.
 */
namespace ListwareForArcGis
{
    internal class TransmissionReference
    {
        private const string product = "LW4A";
        public static string GetString()
        {
            return System.Text.Json.JsonSerializer.Serialize(new { product, version = Utility.GetVersion() });
        }

    }
}
