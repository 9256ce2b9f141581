/*
 * Builds the per-user and all-users PowerShell profile folder paths and creates the per-user
 * folder on demand.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace garbedor
{
    public class ZHostConfig
    {
        /// <summary>
        /// CreateDirectory does nothing if the folder exists; an IOException is swallowed, and
        /// other exceptions reach the caller.
        /// </summary>
        public static void EnsureProfileFolder()
        {
            try
            {
                Directory.CreateDirectory(CurrentUserProfilePath);
            }
            catch (IOException)
            {
            }
        }

        public static string CurrentUserProfilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"WindowsPowerShell"); }
        }

        public static string AllUsersProfilePath
        {
            get { return Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0"); }
        }
    }
}
