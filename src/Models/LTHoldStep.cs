/*
 * Describes one hold step in a work request's flow: its base flow, location, operation and
 * sequence, change instructions, file names, revision, and a link back to a previous hold step.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class LTHoldStep
    {
        public int ID { get; set; }
        public string BaseFlow { get; set; }
        public string Location { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Seq")]
        public string OperSequence { get; set; }

        public string Operation { get; set; }

        public string OperationDescription { get; set; }

        public string ChangeInstructions { get; set; }

        public string FileNames { get; set; }

        public int LTWorkRequestID { get; set; }
         
        public int UpdatedBy { get; set; }

        public LTWorkRequestAttachment LTWorkRequestAttachment { get; set; }

        public int Revision { get; set; }

        public int SWRNumber { get; set; }

        public int currentStep { get; set; }

        public int PreviousHoldStepID { get; set; }
        /// <summary>
        /// Creates an empty attachment up front, so code can read LTWorkRequestAttachment fields on
        /// a new instance without a null check.
        /// </summary>
        public LTHoldStep()
        {
            LTWorkRequestAttachment = new LTWorkRequestAttachment();
        }
    }
}
