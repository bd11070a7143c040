// Stand-in for Windows' access-control lists where they do not exist (Mono off Windows):
// the folder's rules are one Allow rule for writing when it is writable, none when it is not.
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DwgThumbnailHelper
{
    static class Directory
    {
        public static DirectorySecurity GetAccessControl(string path)
        {
            DirectorySecurity security = new DirectorySecurity();
            if ((File.GetAttributes(path) & FileAttributes.ReadOnly) == 0)
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.Write, AccessControlType.Allow));
            }
            return security;
        }
    }
}
