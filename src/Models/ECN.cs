/*
 * Holds a full ECN record: title, number, dates, originator, the type flags IsECN, IsTECN and
 * IsEmergencyTECN, impact and change-required answers, cancellation, expiration and conversion
 * state, workflow step and record-lock fields. It also carries seven ID lists for departments,
 * modules, areas, technologies, acknowledgement, training and product families. There are two
 * equality checks. The object override matches only IsECN and IsEmergencyTECN, while the ECN
 * overload compares every public property by reflection. Which of the two runs depends on the
 * compile-time type of the argument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Fab2ApprovalSystem.Models
{
    public class ECN
    {
        public string Title { get; set; }

        public int ECNNumber { get; set; }

        /// <summary>
        /// DataType.Date makes MVC display and editor templates treat IssueDate as a date only, so
        /// the time part is not shown.
        /// </summary>
        [DataType(DataType.Date)]
        public DateTime IssueDate { get; set; }

        /// <summary>
        /// The MM/dd/yyyy format applies when the value is displayed. Without ApplyFormatInEditMode
        /// it does not change edit text boxes.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:MM/dd/yyyy}")]
        public DateTime? SubmitedDate { get; set; }

        [DisplayFormat(DataFormatString = "{0:MM/dd/yyyy}")]
        public DateTime? CloseDate { get; set; }

        public int OriginatorID { get; set; }

        public string OriginatorName { get; set; }

        public List<int> DepartmentIDs { get; set; }

        public List<int> ModuleIDs { get; set; }

        public List<int> AreaIDs { get; set; }

        public List<int> TechnologyIDs { get; set; }

        public List<int> AcknowledgementByIDs { get; set; }

        public List<int> TrainingByIDs { get; set; }

        public bool IsECN { get; set; }

        public bool IsTECN { get; set; }

        public bool IsEmergencyTECN { get; set; }

        [DataType(DataType.Date)]
        public DateTime? ExpirationDate { get; set; }

        [DisplayFormat(DataFormatString = "{0:MM/dd/yyyy}")]
        public DateTime? ExtensionDate { get; set; }

        [DisplayFormat(DataFormatString = "{0:MM/dd/yyyy}")]
        public DateTime? CancellationDate { get; set; }

        public bool AcknowledgementRequired { get; set; }

        public bool TrainingRequired { get; set; }

        /// <summary>
        /// The nullable single AreaID and TechnologyID sit beside the AreaIDs and TechnologyIDs
        /// lists. Nothing here derives one from the other, so each must be set on its own.
        /// </summary>
        public int? AreaID { get; set; }

        public int? TechnologyID { get; set; }

        public bool PCRBRequired { get; set; }

        public string PCRBNumber { get; set; }

        public bool TestProgramChangeRequired { get; set; }

        public bool SPCChangeRequired { get; set; }

        public bool NewPartFlowRequired { get; set; }

        public bool SPNChangeRequired { get; set; }

        public string ImplementationDetails { get; set; }

        public int ImpactOnEnvironment { get; set; }

        public string ImpactOnEnvironmentDescription { get; set; }

        public int ImpactOnCapacity { get; set; }

        public string ImpactOnCapacityDescription { get; set; }

        public bool IsMA { get; set; }

        public bool IsRH { get; set; }

        public bool IsAU { get; set; }

        public bool IsIndustrial { get; set; }

        public int MaterialConsumptionChangeRequired { get; set; }

        public string MaterialConsumptionChangeDescription { get; set; }

        public string ReasonForChange { get; set; }

        public string DescriptionOfChange { get; set; }

        public bool NotAFlowChange { get; set; }

        public bool AttachECN_TECNToLots { get; set; }

        public bool SPNFlowChangeAtSingleStep { get; set; }

        public bool SPNFlowChangeAtMultipleSteps { get; set; }

        /// <summary>
        /// Byte keeps CurrentStep between 0 and 255, and a larger int needs an explicit, wrapping
        /// cast.
        /// </summary>
        public byte CurrentStep { get; set; }

        public bool TECNExtensionState { get; set; }

        public bool Cancelled { get; set; }

        public bool CancellationApproved { get; set; }

        public bool CancellationInProgress { get; set; }
        
        public DateTime? CancellationApprovalDate { get; set; }

        public bool ExpirationProcessed { get; set; }

        public bool ExpirationInProgress { get; set; }

        public DateTime? ExpirationProcessedlDate { get; set; }

        public bool ReSubmitted { get; set; }

        public bool Converted { get; set; }

        public string ConvertedToType { get; set; }

        public int? ConvertedToNumber { get; set; }

        public int? ConvertedFromNumber { get; set; }

        public int WorkFlowNumber { get; set; }

        public bool LockedForConversion { get; set; }

        public bool ConversionRejected { get; set; }

        public bool ConversionApprovalInProgress { get; set; }

        public bool RecordLockIndicator { get; set; }

        public int RecordLockedBy { get; set; }
        
        public string RecordLockByName { get; set; }

        public DateTime? RecordLockedDate { get; set; }

        public int LastUpdatedBy { get; set; }

        public DateTime? LastUpdateDate { get; set; }

        /// <summary>
        /// LastUpdateTimeStamp is non-nullable, unlike LastUpdateDate, so it holds
        /// DateTime.MinValue until set. The reflective Equals compares it too, so two copies that
        /// differ only in timestamp are not equal.
        /// </summary>
        public DateTime LastUpdateTimeStamp { get; set; }

        public int? CategoryID { get; set; }

        public bool FIChangeRequired { get; set; }

        public string NumberOfLotsAffected { get; set; }

        /// <summary>
        /// Bool? gives three states: true, false, and null for no answer.
        /// </summary>
        public bool? RecipeChange { get; set; }

        public List<int> ProductFamilyIDs { get; set; }

        public bool Deleted { get; set; }

        public bool IsDocEC { get; set; }

        public bool MetrologyChangeRequired { get; set; }

        /// <summary>
        /// Every ID list starts empty, so Add and Count work on a new ECN. The reflective Equals
        /// then treats two fresh empty lists as equal through SequenceEqual.
        /// </summary>
        public ECN()
        {
            DepartmentIDs = new List<int>();
            ModuleIDs = new List<int>();
            AreaIDs = new List<int>();
            TechnologyIDs = new List<int>();
            AcknowledgementByIDs = new List<int>();
            TrainingByIDs = new List<int>();
            ProductFamilyIDs = new List<int>();
        }

        /// <summary>
        /// Used when the argument is typed as object, as in collections, object.Equals or boxed
        /// values. Two ECNs count as equal when IsECN and IsEmergencyTECN match, whatever their
        /// numbers or text. For example, ECNNumber 10 and ECNNumber 20, both with IsECN true and
        /// IsEmergencyTECN false, return true.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // The as operator yields null for any object that is not an ECN, and the following
            // check turns that into false.
            ECN ecnObj = obj as ECN;
            if ( ecnObj == null)
            {
                return false;
            }
            else
            {
                return IsECN.Equals(ecnObj.IsECN) &&  IsEmergencyTECN.Equals(ecnObj.IsEmergencyTECN);
            }
        }

        /// <summary>
        /// Chosen over the override when the argument's compile-time type is ECN. It returns false
        /// for null, and otherwise true only if every public property of p has an equal same-named
        /// property on this.
        /// </summary>
        public bool Equals(ECN p)
        {
            if (p == null)
            {
                return false;
            }
            // p.GetType() is the runtime type, so a derived object's extra public properties are
            // walked as well. Any of them with no same-named property on this are skipped, not
            // counted as a mismatch.
            PropertyInfo[] allProperties = p.GetType().GetProperties();
            PropertyInfo[] thisProperties = GetType().GetProperties();
            foreach(PropertyInfo pObj in allProperties)
            {
                foreach(PropertyInfo thisObj in thisProperties)
                {
                    // Names are matched without regard to case through ToLower, and each property
                    // of p is checked against the first name match in this.
                    if(pObj.Name.ToLower() == thisObj.Name.ToLower())
                    {
                        // ID lists are compared by their contents, the other properties with
                        // object.Equals.
                        if(object.Equals(pObj.GetValue(p), thisObj.GetValue(this))
                            || (pObj.GetValue(p) is List<int> pList && thisObj.GetValue(this) is List<int> thisList && pList.SequenceEqual(thisList)))
                        {
                            // A match moves on to p's next property. For example, DepartmentIDs
                            // {1, 2} on both sides are different List instances, so object.Equals
                            // is false but SequenceEqual is true. {1, 2} against {2, 1} fails
                            // because order counts. Two null values pass through object.Equals.
                            break;
                        }
                        else
                        {
                            // The first differing property ends the whole comparison with false.
                            return false;
                        }
                    }
                }
            }
            // Reached only when no compared property differed.
            return true;
        }
    }
}
