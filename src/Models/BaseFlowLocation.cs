/*
 * Wraps a single location string and holds nothing else.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class BaseFlowLocation
    {
        public string Location { get; set; }
    }
}
