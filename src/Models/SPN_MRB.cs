/*
 * Holds an MRB number and an optional one-character type as public fields, not properties.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class SPN_MRB
    {
        public int MRBNumber;

        public char? DispoType;
    }
}
