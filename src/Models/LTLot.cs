/*
 * Describes one lot uploaded under a work request, with its part, process, location, status and
 * traveler state. It also has a ButtonAttrib string that packs several of these fields into one
 * value for a UI button.
 */
using System;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class LTLot
    {
        public int ID { get; set; }

        public int WorkRequestID { get; set; }

        public string LotNumber { get; set; }

        public string WIPPartNumber { get; set; }

        public int WaferQty { get; set; }

        public string PartDescription { get; set; }

        public string Process { get; set; }

        public string Location { get; set; }

        public string Operation { get; set; }

        public string LotStatus { get; set; }

        public bool IsTravelerGenerated { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Revision")]
        public int LotTravelerCurrentRevision { get; set; }

        public int LotUploadedBy { get; set; }

        public string UploadedByName { get; set; }

        public DateTime LotUploadDatetime { get; set; }
        public int WRWithExistingLot { get; set; }
        public string TravelerStatus { get; set; }
        public bool TravelerClosed { get; set; }
        public DateTime? TravelerClosedDate { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "")]
        public string ButtonAttrib
        {
            get
            {
                // Joins five parts with '~'. For IsTravelerGenerated true, ID 7, WorkRequestID 3,
                // LotStatus "Hold" and TravelerStatus "Open", it gives "True~7~3~Hold~Open". A
                // null status leaves its slot empty.
                return (IsTravelerGenerated ? "True" : "False") + "~" + ID + "~" + WorkRequestID + "~" + LotStatus+"~"+ TravelerStatus; 
            }
        }
        public LTLot()
        {

        }
    }
    
}
