/*
 * Plain data carriers for one Personator contact verification call: a Request holding its
 * Requestrecord entries goes out, and a Response holding its ResponseRecord entries comes back.
 * None of the classes checks or converts any value.
 */
using System.Collections.Generic;

namespace ListwareForArcGis
{
    /// <summary>
    /// The Personator contact verification request and response; property names are the JSON
    /// names on the wire.
    /// </summary>
    internal class PersonatorInterface
    {
        public class Request
        {
            public string CustomerID { get; set; }
            public string Actions { get; set; }
            public string Columns { get; set; }
            public string TransmissionReference { get; set; }
            /// <summary>
            /// Holds every record sent in one call; the class sets no limit on their number and no
            /// default, so the list stays null unless filled.
            /// </summary>
            public List<Requestrecord> Records { get; set; }
        }

        public class Requestrecord
        {
            public string RecordID { get; set; }
            public string FullName { get; set; }
            public string LastName { get; set; }
            public string AddressLine1 { get; set; }
            public string AddressLine2 { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string PostalCode { get; set; }
        }

        public class Response
        {
            public string TransmissionResults { get; set; }
            /// <summary>
            /// No default is set here either, so this list is null until something fills it.
            /// </summary>
            public List<ResponseRecord> Records { get; set; }
        }

        public class ResponseRecord
        {
            public string RecordID { get; set; }
            public string AddressLine1 { get; set; }
            public string AddressLine2 { get; set; }
            public string Suite { get; set; }
            public string City { get; set; }
            public string State { get; set; }
            public string PostalCode { get; set; }
            public string NorviraAddressKey { get; set; }
            public string NorviraAddressKeyBase { get; set; }
            /// <summary>
            /// Kept as one string; nothing in these classes splits it into separate codes.
            /// </summary>
            public string Results { get; set; }
        }
    }
}
