/*
 * Runs code as another Windows account. The constructor stores the user, domain and password.
 * Start logs that account on interactively, duplicates its token and makes the current thread act
 * as the resulting identity. Stop reverts it, and the impersonation context held in a field is the
 * only state the two share. Code run between Start and Stop uses the other account.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace RalroTra
{
    //**************************************************************
    // Effect   : Executes a piece of code under another MS Windows®
    //            user and password and / or domain.
    // Note     : Based on examples provided by MS found in the DOTNET
    //            solution help file. The main difference is that
    //            the code can be initialized with user settings and
    //            code (sub) does not need any parameters to achieve
    //            impersonation.
    //**************************************************************
    public class Impersonate
    {
        public const Int32 LOGON32_LOGON_INTERACTIVE = 2;
        public const Int32 LOGON32_PROVIDER_DEFAULT = 0;
        /// <summary>
        /// Set when Start gets as far as impersonating and read by Stop; it stays null until
        /// LogonUser and DuplicateToken have both succeeded.
        /// </summary>
        WindowsImpersonationContext mImpersonationContext;

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation,
   string lpFile, string lpParameters, string lpDirectory, Int32 nShowCmd);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern Int32 LogonUser(string lpszUserName,
            string lpszDomain,
            string lpszPassword,
            Int32 dwLogonType,
            Int32 dwLogonProvider,
        ref IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto,
            SetLastError = true)]
        public static extern Int32 DuplicateToken(IntPtr hToken,
            Int32 impersonationLevel,
        ref IntPtr hNewToken);

        string mUser = "";
        string mPassword = "";
        string mDomain = ".";

        /// <summary>
        /// Values are stored as given, with no checks, and reach LogonUser only when Start runs, so
        /// bad credentials show up there as a false result.
        /// </summary>
        public Impersonate(string user, string domain, string pw)
        {
            mUser = user;
            mDomain = domain;
            mPassword = pw;
        }
        /// <summary>
        /// Returns true only when logon, token duplication and impersonation all succeed, and false
        /// otherwise.
        /// </summary>
        public bool Start()
        {
            return impersonateValidUser(mUser, mDomain, mPassword);
        }

        public void Stop()
        {
            undoImpersonation();
        }

        /// <summary>
        /// Each failed step returns false on its own, so the caller cannot tell which step failed.
        /// </summary>
        bool impersonateValidUser(string userName, string domain,
            string password)
        {
            System.Security.Principal.WindowsIdentity tempWindowsIdentity;
            IntPtr token = System.IntPtr.Zero;
            IntPtr tokenDuplicate = System.IntPtr.Zero;

            // LogonUser reports success with a nonzero result and fills token with a handle for
            // the account.
            if (LogonUser(userName, domain, password,
                LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT,
                ref token) != 0)
            {
                // The duplicated token, not the logon token, is the one wrapped in a
                // WindowsIdentity and impersonated.
                if (DuplicateToken(token, 2, ref tokenDuplicate) != 0)
                {
                    tempWindowsIdentity =
                        new System.Security.Principal.WindowsIdentity(
                        tokenDuplicate);
                    mImpersonationContext = tempWindowsIdentity.Impersonate();
                    if (mImpersonationContext != null)
                    {
                        return true;
                    }
                    return false;

                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// The null check makes Stop do nothing when Start was never called or failed before
        /// impersonating.
        /// </summary>
        void undoImpersonation()
        {
            if (mImpersonationContext != null)
                mImpersonationContext.Undo();
        }
    }
}
