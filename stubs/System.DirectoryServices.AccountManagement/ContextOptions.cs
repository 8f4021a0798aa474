// Stands in for System.DirectoryServices.AccountManagement.ContextOptions (Active Directory sign-in stand-in).
namespace System.DirectoryServices.AccountManagement
{
    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1
    }
}
