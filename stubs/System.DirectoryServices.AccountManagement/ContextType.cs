// Stands in for System.DirectoryServices.AccountManagement.ContextType (Active Directory sign-in stand-in).
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }
}
