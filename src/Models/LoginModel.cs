/*
 * Carries a user's login ID, password, names, admin flag, last login time and OOO delegation
 * details. It also derives a tilde-joined status string from these values.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;

namespace Fab2ApprovalSystem.Models
{
    public class LoginModel
    {
        [Key]
        public int UserID { get; set; }

        /// <summary>
        /// Only LoginID is marked Required; Password carries display hints but no required rule.
        /// </summary>
        [Required]
        [Display(Name = "Login ID")]
        public string LoginID { get; set; }

        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string FullName { get; set; }

        public bool IsAdmin { get; set; }

        public DateTime? LastLogin { get; set; }

        //Add new fields to support OOO
        public bool OOO { get; set; }

        public DateTime? OOOStartDate { get; set; }

        public DateTime? OOOExpirationDate { get; set; }

        public int DelegatedTo { get; set; }

        public string Email { get; set; }

        [Display(Name = "Delegated To")]
        public string DelegatedToFullName { get; set; }

        /// <summary>
        /// Joins UserID, the OOO flag as 1 or 0, and FullName with tildes. For UserID 42 with OOO
        /// on, it yields "42~1~" followed by the name, and a null FullName leaves just "42~1~".
        /// </summary>
        [Display(Name = "OOO Action")]
        public virtual string OOOStatusWithUserID
        {
            get
            {
                return UserID + "~" + (OOO ? "1" : "0") +"~" + FullName;
            }
        }
    }
}
