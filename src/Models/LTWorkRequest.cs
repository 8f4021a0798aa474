/*
 * Holds one LTWorkRequest record with its number, revision, status and workflow step, lot and part
 * details, cost and charge fields, and on-hand flags, due dates and comments for silicon, reticle,
 * SPN transfer, probe card, probe recipe and process change details. Related data travels as a
 * nested LTHoldStep, LTMaterial and WorkRequestAttachment, plus department and module ID lists.
 * ApprovalStatus is read-only and derived from Status, never stored. The constructor creates both
 * lists, the hold step and the material. WorkRequestAttachment stays null until a caller sets it.
 */
using System;
using System.Collections.Generic;

namespace Fab2ApprovalSystem.Models
{
    /// <summary>
    /// [Serializable] lets runtime serializers that require it, such as BinaryFormatter, write
    /// every field. Each nested object type held here must carry the attribute as well, or
    /// serializing an instance throws.
    /// </summary>
    [Serializable()]
    public class LTWorkRequest
    {
        public int ID { get; set; }
        public int SWRNumber { get; set; }
        public bool RecordLockIndicator { get; set; }
        public int RecordLockedBy { get; set; }
        public string RecordLockByName { get; set; }

        /// <summary>
        /// Byte keeps CurrentStep between 0 and 255. Assigning an int needs an explicit cast, which
        /// wraps around in an unchecked context.
        /// </summary>
        public byte CurrentStep { get; set; }

        //version control fields
        public int Revision { get; set; }
        /// <summary>
        /// Revision and IsCurrentRevision are set independently, and nothing in this class keeps a
        /// single revision marked as current.
        /// </summary>
        public bool IsCurrentRevision { get; set; }

        public int OriginatorID { get; set; }
        public DateTime? OriginatedDate { get; set; }
        public DateTime? SubmitedDate { get; set; }
        public DateTime? CloseDate { get; set; }
        public int Status { get; set; }
        public bool IsITAR { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Holds a single character or null, so a lot type longer than one character cannot be
        /// stored here.
        /// </summary>
        public char? LotType { get; set; }
        public string PCRBNumber { get; set; }
        /// <summary>
        /// These int? answers can be null, 0, 1 or any other int, so readers must handle every case
        /// rather than treat them as flags.
        /// </summary>
        public int? EngLotStartRequired { get; set; }
        public int? LotTypeConversion { get; set; }
        public int? QualLot { get; set; }
        public string PurposeOfRequest { get; set; }
        public DateTime? PlannedLotStartDate { get; set; }
        public DateTime? PlannedScheduledCloseDate { get; set; }
        public string ChargeDepartment { get; set; }
        public string AllocationToUse { get; set; }
        public int? PredictedCyleTime { get; set; }
        public string ChargesForRawWafers { get; set; }
        public string DeptChargedForRawWafers { get; set; }
        public string DeptOwnerForRawWafers { get; set; }
        public string FabCost { get; set; }
        public string DeptChargedForFabCost { get; set; }
        public string SignOn { get; set; }
        public string Verb1 { get; set; }
        public DateTime? EstimatedBinCLoseDate { get; set; }
        public int? TotalQty { get; set; }
        public int? StartQty { get; set; }
        public string Verb2 { get; set; }
        public string WIPArea { get; set; }
        public DateTime? LotStartDate { get; set; }
        public string LotNumber { get; set; }
        public string WIPPartNumber { get; set; }
        public string PartDescription { get; set; }
        public string DefaultEPISiliconPartNumber { get; set; }
        public string ProcessFlow { get; set; }
        public string EmployeeID { get; set; }
        public string VerbComment { get; set; }
        public int? RecordSiliconLotInSPNTapeTagTotrav { get; set; }
        public string SiliconLotNoCassette1 { get; set; }
        public bool SiliconOnHand { get; set; }
        public DateTime? SiliconExpectedDueDate { get; set; }
        public string SiliconComments { get; set; }
        public bool ReticleOnHand { get; set; }
        public DateTime? ReticleExpectedDueDate { get; set; }
        public string ReticleComments { get; set; }
        public bool SPNTransferOnHand { get; set; }
        public DateTime? SPNTransferExpectedDueDate { get; set; }
        public string SPNTransferComments { get; set; }
        public bool ProbeCardOnHand { get; set; }
        public DateTime? ProbeCardExpectedDueDate { get; set; }
        public string ProbeCardComments { get; set; }
        public bool ProbeRecipeOnHand { get; set; }
        public DateTime? ProbeRecipeExpectedDueDate { get; set; }
        public string ProbeRecipeComments { get; set; }
        public bool ProcessChangeDetailsOnHand { get; set; }
        public DateTime? ProcessChangeDetailsDueDate { get; set; }
        public string LotStartCheckListComments { get; set; }

        public LTHoldStep LTHoldStep { get; set; }
        public LTWorkRequestAttachment WorkRequestAttachment { get; set; }
        public int LotCount { get; set; }
        public List<int> DepartmentIDs { get; set; }
        public List<int> ModuleIDs { get; set; }
        public string OriginatorName { get; set; }
        public string RevisionComments { get; set; }
        public LTMaterial LTMaterial { get; set; }
        public int PreviousWorkRequestID { get; set; }
        /// <summary>
        /// Computed on each read. Status 1 gives "Approved", and every other value, including 0, 2
        /// and negative numbers, gives "Pending". With no setter, binders and deserializers that
        /// set properties leave it untouched.
        /// </summary>
        public string ApprovalStatus
        {
            get
            {
                if (Status != 1)
                {
                    return "Pending";    
                }
                else
                {
                    return "Approved";
                }
            }
        }

        public int WorkFlowNumber { get; set; }
        /// <summary>
        /// Creating LTHoldStep and LTMaterial here lets forms and code write nested fields on a new
        /// request. WorkRequestAttachment is not created, so it must be assigned before its members
        /// are used.
        /// </summary>
        public LTWorkRequest()
        {
            DepartmentIDs = new List<int>();
            ModuleIDs = new List<int>();
            LTHoldStep = new LTHoldStep();
            LTMaterial = new LTMaterial();
        }
    }
}
