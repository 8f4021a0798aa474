/*
 * Pairs a part number with its silicon and description text.
 */
namespace Fab2ApprovalSystem.Models
{
    public class PartNumberAttrib
    {
        public string PartNumber { get; set; }

        public string SiliconAndDesc { get; set; }
    }
}
