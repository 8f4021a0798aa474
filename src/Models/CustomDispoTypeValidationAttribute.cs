using System;
using System.Collections.Generic;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Text.RegularExpressions;

namespace Fab2ApprovalSystem.Models
{
    //For Lot List We have two Dispo Types it can be either of A,B,C,D.
    //This Custom Validation Attribute is to restrict the user to enter Different Dispo Types.
    //If user decides to proceed with "User Override" we have to add a new custom validation attribute.
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false,
  Inherited = true)]
    public class CustomDispoTypeValidationAttribute : ValidationAttribute, IClientValidatable
    {
        public override bool IsValid(object value)
        {
            // Null passes, so an unset nullable dispo type is always valid.
            if (value == null)
                return true;

            // The cast requires a boxed char. Any other type, such as a string, throws
            // InvalidCastException.
            char dispotype = (char)value;

            string strDispoType = dispotype.ToString();
            // Only the first character is matched, and matching is case-sensitive, so 'a' fails
            // while 'A' passes.
            return string.IsNullOrEmpty(strDispoType) || Regex.IsMatch(strDispoType, "^[ABCD]");
        }

        public IEnumerable<ModelClientValidationRule> GetClientValidationRules(ModelMetadata metadata, ControllerContext context)
        {
            // The ValidationType must match the adapter name registered in client script. Renaming
            // it on one side only silently disables the client check.
            yield return new ModelClientValidationRule
            {
                ErrorMessage = ErrorMessage,
                ValidationType = "dispotypevalidation"
            };
        }
    }
}
