/*
 * Describes one operation by its name, description, operation code and sequence code, all stored
 * as strings.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class BaseFlowOperations
    {
        public string Operation { get; set; }

        public string OperationDesc { get; set; }

        public string OperCode { get; set; }

        public string SeqCode { get; set; }
    }
}
