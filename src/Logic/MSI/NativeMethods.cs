using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.AppBuster.WinApp.Logic.MSI
{

    /// <summary>
    /// P/Invoke declarations for the registry, Windows Installer, Remote Desktop Services, token
    /// and NetAPI32 calls used by the MSI inventory helpers.
    /// </summary>
    internal class NativeMethods
    {
        // RegQueryInfoKey hivekeys
        public static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr(unchecked((int)0x80000000));
        /// <summary>
        /// Predefined root keys are fixed handle values, so they are built from constants rather
        /// than opened.
        /// </summary>
        public static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));
        public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        public static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));
        public static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr(unchecked((int)0x80000004));
        public static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr(unchecked((int)0x80000005));
        public static readonly IntPtr HKEY_DYN_DATA = new IntPtr(unchecked((int)0x80000006));

        // RegQueryInfoKey AccessFlags
        public const int KEY_QUERY_VALUE = 0x0001;
        /// <summary>
        /// Access rights are OR'ed into the samDesired argument of RegOpenKeyEx.
        /// </summary>
        public const int KEY_SET_VALUE = 0x0002;
        public const int KEY_CREATE_SUB_KEY = 0x0004;
        public const int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        public const int KEY_NOTIFY = 0x0010;
        public const int KEY_CREATE_LINK = 0x0020;
        /// <summary>
        /// Composite rights: KEY_READ covers query value, enumerate subkeys and notify plus read
        /// control.
        /// </summary>
        public const int KEY_WRITE = 0x00020006;
        public const int KEY_READ = 0x00020019;
        public const int KEY_ALL_ACCESS = 0x000F003F;

        // RegQueryInfoKey wow
        public const int KEY_WOW64_32KEY = 0x0200;
        public const int KEY_WOW64_64KEY = 0x0100;

        #region Registry

        /// <summary>
        /// Open Reg Key with access flags
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(SafeRegistryHandle hKey, string lpSubKey, uint ulOptions, uint samDesired,
            out SafeRegistryHandle hkResult);

        /// <summary>
        /// Query infos of RegKey
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegQueryInfoKey(SafeRegistryHandle hKey, StringBuilder lpClass, uint[] lpcbClass,
            IntPtr lpReservedMustBeZero, ref uint lpcSubKeys, uint[] lpcbMaxSubKeyLen, uint[] lpcbMaxClassLen,
            ref uint lpcValues, uint[] lpcbMaxValueNameLen, uint[] lpcbMaxValueLen, uint[] lpcbSecurityDescriptor,
            uint[] lpftLastWriteTime);

        #endregion Registry

        /// <summary>
        /// The native side writes the value into buffer; length passes the buffer's size in
        /// characters and returns the length of the value.
        /// </summary>
        [DllImport("msi", CharSet = CharSet.Auto)]
        public static extern Int32 MsiGetProductInfo(string product,
            string attribute, StringBuilder buffer,
            ref Int32 length);

        #region Terminal Services API Functions

        /// <summary>
        /// The server name is marshalled as an ANSI string, so the session strings read later are
        /// read as ANSI too.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        public static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);


        /// <summary>
        /// The returned string pointer is allocated by the system and belongs to the caller.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pSID,
            out IntPtr ptrSid);

        /// <summary>
        /// Version must be 1; on success ppSessionInfo points to pCount packed WTS_SESSION_INFO
        /// records that are freed with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        public static extern Int32 WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);


        /// <summary>
        /// cchName and cchReferencedDomainName are in characters and are updated to the lengths
        /// written.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupAccountSid(
            string lpSystemName,
            IntPtr sid,
            StringBuilder lpName,
            ref uint cchName,
            StringBuilder referencedDomainName,
            ref uint cchReferencedDomainName,
            out SidNameUse peUse);

        /// <summary>
        /// On success ptrSid points to a system-allocated SID.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ConvertStringSidToSid(
            string StringSid,
            out IntPtr ptrSid);


        /// <summary>
        /// Needs the caller to run with service-level privileges; the token handle is owned by the
        /// caller.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(UInt32 sessionId, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Layout must match the native SID_AND_ATTRIBUTES: a pointer followed by a 32-bit
        /// attribute mask.
        /// </summary>
        public struct SidAndAttributes
        {
            public IntPtr Sid;
            public int Attributes;
        };

        /// <summary>
        /// Only the first member of the TOKEN_USER buffer is read; the SID pointer points inside
        /// that same buffer.
        /// </summary>
        public struct TokenUser
        {
            public SidAndAttributes User;
        }


        /// <summary>
        /// Values start at 1 to match the native enumeration; the order must not change.
        /// </summary>
        public enum TokenInformationClass
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            TokenOrigin
        }

        /// <summary>
        /// Called once with a null buffer to learn returnLength, then again with a buffer of that
        /// size.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(IntPtr tokenHandle,
            TokenInformationClass tokenInformationClass, IntPtr tokenInformation, uint tokenInformationLength,
            out uint returnLength);

        /// <summary>
        /// The returned buffer must be freed with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        public static extern Boolean WTSQuerySessionInformation(IntPtr hServer, Int32 sessionId,
            WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out UInt32 pBytesReturned);

        /// <summary>
        /// Called first with a null Sid and cbSid 0 to get the sizes, then again with buffers of
        /// those sizes.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
            ref uint cbSid,
            StringBuilder ReferencedDomainName,
            ref uint cchReferencedDomainName,
            out SID_NAME_USE peUse
            );


        /// <summary>
        /// Returns the session attached to the physical console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();


        /// <summary>
        /// Frees buffers returned by the Net* enumeration functions.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint NetApiBufferFree(IntPtr bufptr);

        /// <summary>
        /// Single string pointer per entry, so one record is one pointer wide.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_USERS_INFO_0
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string name;
        }

        /// <summary>
        /// Level 2 returns LOCALGROUP_MEMBERS_INFO_2 records; prefmaxlen uint.MaxValue asks for all
        /// entries in one buffer.
        /// </summary>
        [DllImport("NetAPI32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetLocalGroupGetMembers(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            [MarshalAs(UnmanagedType.LPWStr)] string localgroupname,
            int level,
            out IntPtr bufptr,
            uint prefmaxlen,
            out int entriesread,
            out int totalentries,
            ref int resume_handle);

        /// <summary>
        /// Closes a handle from WTSOpenServer.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        public static extern void WTSCloseServer(IntPtr hServer);

        /// <summary>
        /// The buffer returned here must be freed with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll")]
        public static extern int NetUserEnum(
            [MarshalAs(UnmanagedType.LPWStr)] String servername,
            int level,
            int filter,
            out IntPtr bufptr,
            uint prefmaxlen,
            out int entriesread,
            out int totalentries,
            out int resume_handle);

        [DllImport("Netapi32.dll")]
        public static extern int NetGroupEnum(
            [MarshalAs(UnmanagedType.LPWStr)] String servername,
            int level,
            out IntPtr bufptr,
            uint prefmaxlen,
            out int entriesread,
            out int totalentries,
            ref int resume_handle);

        [DllImport("Netapi32.dll")]
        public static extern int NetLocalGroupEnum(
            [MarshalAs(UnmanagedType.LPWStr)] String servername,
            int level,
            out IntPtr bufptr,
            uint prefmaxlen,
            out int entriesread,
            out int totalentries,
            ref int resume_handle);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        #endregion Terminal Services API Functions

        #region Unmanaged member

        /// <summary>
        /// Field order and types fix the marshalled layout; the user SID is held here as a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_23
        {
            /// <summary>
            /// Specifies the Windows NT 3.x LAN Manager
            /// user name of the user, such as "fred". This member is a 
            /// null-terminated Unicode string. The string is in the computer's 
            /// character set.
            /// </summary>
            public string usri23_name;

            /// <summary>
            /// Points to a null-terminated Unicode string 
            /// specifying the user's full name. For example, if the username is
            /// fred, the full name might be "Fred Archer." This string might be an 
            /// empty string (""). For more information, see the Remarks Section. The
            /// string is in the computer's character set.
            /// </summary>
            public string usri23_full_name;

            /// <summary>
            /// Points to a null-terminated Unicode 
            /// string containing a comment associated with the user account. 
            /// This member might be an empty string ("") if no comment has been specified.
            /// The string is in the computer's character set.
            /// </summary>
            public string usri23_usr_comment;

            /// <summary>
            /// Specifies a set of bit flags that describe 
            /// some attributes of the user account. For more information about 
            /// the possible flags, see Platform Note: LAN Manager section of 
            /// this document and the description of the usri1006_flags member 
            /// of the USER_INFO_1006 structure.
            /// </summary>
            public int usri1008_flags; // 0x00000010, 0x00000008  for account an user/admin

            /// <summary>
            /// Points to a SID_AND_ATTRIBUTES structure specifying the SID of the user account, and its attributes
            /// </summary>
            public IntPtr usri23_user_sid;
        }

        /// <summary>
        /// Level 0 group record holding only the group name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct GROUP_INFO_0
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string grpi0_name;
        }

        #endregion Unmanaged member

        /// <summary>
        /// Sequential layout must match the native record because ListUsers walks the array by its
        /// marshalled size.
        /// </summary>
        public struct WTS_SESSION_INFO
        {
            public Int32 SessionID;
            [MarshalAs(UnmanagedType.LPStr)] public String pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Values start at 1 to match the native SID_NAME_USE.
        /// </summary>
        public enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }
        
        /// <summary>
        /// Order defines the numeric values matched to the native enumeration.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }




        /// <summary>
        /// Order defines the numeric values passed to WTSQuerySessionInformation.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }
        /// <summary>
        /// Member record for level 2 of NetLocalGroupGetMembers; read in array steps of its
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LOCALGROUP_MEMBERS_INFO_2
        {
            public IntPtr lgrmi2_sid;
            public int lgrmi2_sidusage;
            public string lgrmi2_domainandname;
        }

        /// <summary>
        /// Same values as SID_NAME_USE; used by LookupAccountSid.
        /// </summary>
        public enum SidNameUse
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

    }
}
