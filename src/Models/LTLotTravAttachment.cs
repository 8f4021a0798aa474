/*
 * Describes one file attached to a lot traveler revision and hold step, keyed by a GUID string,
 * with its doc type, comments, an optional upload time, and the uploader's ID and name.
 */
using System;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class LTLotTravAttachment
    {
        public int ID { get; set; }

        public string FileGUID { get; set; }

        public string FileName { get; set; }

        public string DocType { get; set; }

        public string Comments { get; set; }

        public int LotTravelerRevisionID { get; set; }

        public int LTLotTravHoldStepID { get; set; }

        public DateTime? UploadTime { get; set; }

        public int UploadedByID { get; set; }

        public string UploadedByName { get; set; }
    }
}
