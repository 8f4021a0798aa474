/*
 * Holds four string fields for a WIP part: raw data, two part numbers and the process flow.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class WIPPart
    {
        public string WIPPartData { get; set; }

        public string PartNumber { get; set; }

        public string SiliconPartNumber { get; set; }

        public string ProcessFlow { get; set; }
    }
}
