/*
 * Resolves Windows users and SIDs through native calls. It lists users with sessions on a terminal
 * server, names the user of the active console session, converts between string SIDs, binary SIDs
 * and account names, and collects the SIDs of members of local groups. Account names are returned
 * as name, a dot, then domain. The public methods catch and log exceptions inside their try blocks
 * and return an empty or partial result instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.AppBuster.WinApp.Logic.MSI
{
    internal static class MultipleUserDATs
    {

        /// <summary>
        /// Returns one "user.domain" entry per session that has both a user and a domain name, for
        /// example user "admin" in domain "WS01" gives "admin.WS01". Sessions without a logged-on
        /// user are skipped, and duplicates are kept if a user has several sessions.
        /// </summary>
        public static IEnumerable<string> ListUsers(string serverName)
        {
            var users = new List<string>();


            var hServer = NativeMethods.WTSOpenServer(serverName);
            try
            {
                var ppSessionInfo = IntPtr.Zero;

                Int32 count = 0;
                // Reserved must be 0 and Version 1. On success the call returns nonzero and fills
                // ppSessionInfo with an array of count WTS_SESSION_INFO records.
                var retval = NativeMethods.WTSEnumerateSessions(hServer, 0, 1, ref ppSessionInfo, ref count);
                var dataSize = Marshal.SizeOf(typeof(NativeMethods.WTS_SESSION_INFO));

                var current = ppSessionInfo;

                if (retval != 0)
                {

                    // The records sit back to back, so the pointer advances by the marshalled
                    // struct size after each read. Reading past count entries would leave the
                    // array.
                    for (int i = 0; i < count; i++)
                    {
                        var si = (NativeMethods.WTS_SESSION_INFO)Marshal.PtrToStructure(current, typeof(NativeMethods.WTS_SESSION_INFO));
                        current += dataSize;

                        UInt32 dataSizeName;
                        IntPtr userPtr;
                        IntPtr domainPtr;
                        // The import has no CharSet, so the ANSI entry point is used, which is why
                        // the buffers are read with PtrToStringAnsi below.
                        NativeMethods.WTSQuerySessionInformation(hServer, si.SessionID, NativeMethods.WTS_INFO_CLASS.WTSUserName, out userPtr, out dataSizeName);
                        NativeMethods.WTSQuerySessionInformation(hServer, si.SessionID, NativeMethods.WTS_INFO_CLASS.WTSDomainName, out domainPtr, out dataSizeName);


                        string user = Marshal.PtrToStringAnsi(userPtr);
                        var domain = Marshal.PtrToStringAnsi(domainPtr);
                        if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(domain))
                        {
                            users.Add(user + "." + domain);
                        }

                        // Each query allocates its own buffer, which must go back through
                        // WTSFreeMemory, not the managed allocator.
                        if (userPtr != IntPtr.Zero) NativeMethods.WTSFreeMemory(userPtr);
                        if (domainPtr != IntPtr.Zero) NativeMethods.WTSFreeMemory(domainPtr);
                    }

                    // The session array is freed only after every record has been read, since the
                    // loop reads from it.
                    NativeMethods.WTSFreeMemory(ppSessionInfo);

                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex);
            }
            finally
            {
                // Runs on success and after a logged exception, so the server handle is closed on
                // both paths.
                NativeMethods.WTSCloseServer(hServer);
            }

            return users;
        }

        /// <summary>
        /// Finds the user of the physical console session by taking that session's token, reading
        /// its TokenUser SID and looking up the account. Returns "name.domain", or "" when the
        /// second token query fails or an exception is caught.
        /// </summary>
        public static string GetCurrentUsername()
        {
            try
            {
                uint sesid = NativeMethods.WTSGetActiveConsoleSessionId();
                IntPtr UserToken;
                uint dataSize = 0;
                string sreturn = "";

                NativeMethods.WTSQueryUserToken(sesid, out UserToken);
                // Size probe: with a null buffer and length 0, the call fills dataSize with the
                // byte count that the TokenUser data needs, which sizes the allocation below.
                NativeMethods.GetTokenInformation(UserToken, NativeMethods.TokenInformationClass.TokenUser, IntPtr.Zero,
                    dataSize, out dataSize);


                IntPtr userInfo = Marshal.AllocHGlobal(Convert.ToInt32(dataSize));
                if (NativeMethods.GetTokenInformation(UserToken, NativeMethods.TokenInformationClass.TokenUser, userInfo,
                        dataSize, out dataSize))
                {
                    NativeMethods.TokenUser user =
                        (NativeMethods.TokenUser)Marshal.PtrToStructure(userInfo, typeof(NativeMethods.TokenUser));
                    StringBuilder name = new StringBuilder(1000);
                    uint cchName = (uint)name.Capacity;
                    StringBuilder domainName = new StringBuilder(1000);
                    uint cchDomainName = (uint)domainName.Capacity;
                    NativeMethods.SidNameUse sidUse;

                    NativeMethods.LookupAccountSid(null, user.User.Sid, name, ref cchName, domainName, ref cchDomainName,
                        out sidUse);
                    // Concatenation calls ToString on both StringBuilders, giving for example
                    // "admin.WS01".
                    sreturn = name + "." + domainName;
                }

                Marshal.FreeHGlobal(userInfo);
                NativeMethods.CloseHandle(UserToken);
                return sreturn;
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex);
            }
            return "";
        }

        /// <summary>
        /// Converts a string SID to its binary form, then looks up the owning account and returns
        /// it as "name.domain". The binary SID is released in the finally block even when the
        /// lookup throws.
        /// </summary>
        public static string GetUsernameForSID(string sid)
        {
            IntPtr pBSID;
            var username = string.Empty;
            NativeMethods.ConvertStringSidToSid(sid, out pBSID);

            try
            {
                StringBuilder name = new StringBuilder(1000);
                uint cchName = (uint)name.Capacity;
                StringBuilder domainName = new StringBuilder(1000);
                uint cchDomainName = (uint)domainName.Capacity;
                NativeMethods.SidNameUse sidUse;

                NativeMethods.LookupAccountSid(null, pBSID, name, ref cchName, domainName, ref cchDomainName, out sidUse);
                username = name + "." + domainName;
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex);
            }
            finally
            {
                // The converted SID is allocated with LocalAlloc, which FreeHGlobal releases.
                Marshal.FreeHGlobal(pBSID);
            }
            return username;
        }

        /// <summary>
        /// Turns a binary SID into its string form. The native call allocates the result, so it is
        /// copied into a managed string before the buffer is freed.
        /// </summary>
        private static string ConvertByteSidToStringSid(byte[] byteSid)
        {
            IntPtr strPtr;
            NativeMethods.ConvertSidToStringSid(byteSid, out strPtr);

            string stringSid = Marshal.PtrToStringAuto(strPtr);
            // The string is allocated with LocalAlloc, which FreeHGlobal releases.
            Marshal.FreeHGlobal(strPtr);
            return stringSid;
        }

        /// <summary>
        /// Resolves an account name to its SID string. Any Win32Exception thrown by the lookup
        /// propagates to the caller.
        /// </summary>
        private static string GetStringSidForUsername(string username)
        {
            return ConvertByteSidToStringSid(GetByteSidForUsername(username));
        }

        /// <summary>
        /// Uses the two-call pattern: the first LookupAccountName, with a null SID buffer and zero
        /// sizes, reports the required SID byte count and domain length. The buffers are then sized
        /// to match and the second call fills them.
        /// </summary>
        private static byte[] GetByteSidForUsername(string username)
        {
            uint cbSid = 0;
            StringBuilder referencedDomainName = new StringBuilder();
            uint cchReferencedDomainName = (uint)referencedDomainName.Capacity;
            NativeMethods.SID_NAME_USE sidUse;

            NativeMethods.LookupAccountName(null, username, null, ref cbSid, referencedDomainName,
               ref cchReferencedDomainName, out sidUse);


            byte[] Sid = new byte[cbSid];
            referencedDomainName.EnsureCapacity((int)cchReferencedDomainName);
            // An account that no longer resolves, such as a deleted user, has no SID.
            if (!NativeMethods.LookupAccountName(null, username, Sid, ref cbSid, referencedDomainName,
               ref cchReferencedDomainName, out sidUse))
                throw new System.ComponentModel.Win32Exception();
            return Sid;
        }
        /// <summary>
        /// Enumerates the names of local groups on this machine, with a null server name. Level 0
        /// gives one name pointer per entry, and uint.MaxValue asks for all entries in a single
        /// buffer, so the resume handle is not looped on.
        /// </summary>
        private static IEnumerable<string> GetLocalGroups()
        {
            var localGroups = new List<string>();

            IntPtr groups;
            int numgroups = 0;
            var resume_handle = 0;
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("Get local groups");
            NativeMethods.NetLocalGroupEnum(null, 0, out groups, uint.MaxValue, out numgroups, out _, ref resume_handle);

            // When no entries are read, groups is not walked or freed, and an empty list is
            // returned.
            if (numgroups <= 0) return localGroups;

            var groupsptr = groups;
            for (var i = 0; i < numgroups; i++)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("Get local group nr. " + i.ToString());
                var sysGroup =
                    (NativeMethods.LOCALGROUP_USERS_INFO_0)Marshal.PtrToStructure(groupsptr,
                        typeof(NativeMethods.LOCALGROUP_USERS_INFO_0));
                // The entries are contiguous, so the pointer advances by one struct size per
                // group.
                groupsptr += Marshal.SizeOf(typeof(NativeMethods.LOCALGROUP_USERS_INFO_0));

                localGroups.Add(sysGroup.name);
            }

            // The name strings have already been copied into managed strings, so releasing the API
            // buffer does not affect the returned list.
            NativeMethods.NetApiBufferFree(groups);

            return localGroups;
        }
        /// <summary>
        /// Lists the members of one local group as "DOMAIN\name" strings. Level 2 returns a SID
        /// pointer, the SID usage and that combined name for each member, laid out as
        /// LOCALGROUP_MEMBERS_INFO_2.
        /// </summary>
        private static IEnumerable<string> GetGroupUsers(string group)
        {
            var groupMembers = new List<string>();

            IntPtr groupMemberInfoPtr;
            int entries = 0;
            int totalentries = 0;
            int resumehandle = 0;
            // As with the group listing, uint.MaxValue requests every member in one buffer, and
            // the buffer is freed only after all entries have been copied.
            NativeMethods.NetLocalGroupGetMembers(null, group, 2, out groupMemberInfoPtr, uint.MaxValue, out entries, out totalentries, ref resumehandle);
            if (entries <= 0) return groupMembers;

            var dataSize = Marshal.SizeOf(typeof(NativeMethods.LOCALGROUP_MEMBERS_INFO_2));

            var current = groupMemberInfoPtr;

            for (int i = 0; i < entries; i++)
            {
                var gInfo = (NativeMethods.LOCALGROUP_MEMBERS_INFO_2)Marshal.PtrToStructure(current, typeof(NativeMethods.LOCALGROUP_MEMBERS_INFO_2));
                current += dataSize;
                groupMembers.Add(gInfo.lgrmi2_domainandname);
            }

            NativeMethods.NetApiBufferFree(groupMemberInfoPtr);

            return groupMembers;
        }

        /// <summary>
        /// Collects distinct SID strings for every member of every local group. A member found in
        /// several groups appears once, in the order it was first seen.
        /// </summary>
        public static IEnumerable<string> GetLocalUsersSids()
        {
            var result = new List<string>();
            try
            {
                // SelectMany is lazy, so the groups and their members are queried while the
                // foreach runs. A failure there reaches the outer catch, and the SIDs gathered so
                // far are returned.
                var users = GetLocalGroups().SelectMany(GetGroupUsers);
                foreach (var user in users)
                {
                    try
                    {
                        var sid = GetStringSidForUsername(user);
                        // Skips a SID that is already in the list, for example a user who belongs
                        // to both Users and Administrators.
                        if (result.Contains(sid)) continue;
                        result.Add(sid);
                    }
                    catch (Exception ex2)
                    {
                        // A member whose name cannot be resolved, such as a deleted account, is
                        // logged and skipped, and the loop continues with the next member.
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex2);
                    }
                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(ex);
            }

            return result;
        }
    }
}
