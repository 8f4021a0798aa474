/*
 * Groups a base flow, a location and an operation, each stored as a string.
 */
namespace Fab2ApprovalSystem.Models
{
    public class BaseFlowLocationOperation
    {
        public string BaseFlow { get; set; }

        public string Location { get; set; }

        public string Operation { get; set; }
    }
}
