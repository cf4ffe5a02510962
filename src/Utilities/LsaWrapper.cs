/*
 * The constructor opens the local policy once and keeps the handle for every AddPrivileges call
 * until Dispose closes it, so an instance belongs in a using block. Account names are turned into
 * binary SIDs, and the right is passed as a counted UTF-16 string. A nonzero NTSTATUS is converted
 * to a Win32 error code and thrown as Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PelriVik.Utilities
{
    /// <summary>
    /// Grants user rights (such as SeServiceLogonRight) to an account through the local security
    /// authority's policy.
    /// </summary>
    public sealed class LsaWrapper : IDisposable
    {
        /// <summary>
        /// Mirrors the native counted string: both lengths are in bytes, not characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Only Length is filled in; every other member stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        private const uint POLICY_CREATE_ACCOUNT = 0x00000010;
        private const uint POLICY_LOOKUP_NAMES = 0x00000800;

        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, uint desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, uint countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);

        private IntPtr policyHandle;

        public LsaWrapper()
        {
            LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf<LSA_OBJECT_ATTRIBUTES>() };
            // A zero system name opens the local machine's policy. The access mask asks to create
            // accounts and look up names.
            uint status = LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out policyHandle);
            if (status != 0)
                throw new Win32Exception(LsaNtStatusToWinError(status));
        }

        public void AddPrivileges(string account, string privilege)
        {
            // An account that cannot be resolved throws here, before any unmanaged memory is
            // allocated.
            SecurityIdentifier sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
            byte[] sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);

            IntPtr buffer = Marshal.StringToHGlobalUni(privilege);
            try
            {
                LSA_UNICODE_STRING[] rights = new LSA_UNICODE_STRING[1];
                rights[0].Buffer = buffer;
                // For example, "SeServiceLogonRight" has 19 characters, giving a Length of 38
                // bytes and a MaximumLength of 40, which counts the terminator that
                // StringToHGlobalUni writes.
                rights[0].Length = (ushort)(privilege.Length * UnicodeEncodingSize);
                rights[0].MaximumLength = (ushort)((privilege.Length + 1) * UnicodeEncodingSize);
                uint status = LsaAddAccountRights(policyHandle, sidBytes, rights, 1);
                if (status != 0)
                    throw new Win32Exception(LsaNtStatusToWinError(status));
            }
            finally
            {
                // The unmanaged copy is freed whether the call succeeds or throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        private const int UnicodeEncodingSize = 2;

        public void Dispose()
        {
            // The handle is zeroed after closing, so a second Dispose does nothing.
            if (policyHandle != IntPtr.Zero)
            {
                LsaClose(policyHandle);
                policyHandle = IntPtr.Zero;
            }
        }
    }
}
