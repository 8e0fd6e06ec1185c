/*
 * Stores and retrieves business passwords and a per-origin "last account" index through the
 * Windows credential manager's generic credentials, calling the native read, write and delete
 * functions. Each record's target name is derived from SHA-256 hashes of the service origin and
 * the normalized account, so neither appears in clear text in the target name. Writes and deletes
 * go through Mutate, which holds a named mutex per user key and origin. SaveConfirmed writes the
 * secret and then the account index. Clear removes the secret and drops the index only when it
 * names the same account.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Engineering.Employee
{
    // Current-user, origin-scoped business password vault.
    internal static class BusinessCredentialVault
    {
        /// <summary>
        /// Sequential Unicode layout so Marshal.PtrToStructure can read the native credential block
        /// returned by Read, and Write can take the struct by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        /// <summary>
        /// On success the out pointer refers to a native buffer; every caller here releases it with
        /// CredFree in a finally block.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Read(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Write(ref Credential credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Delete(string target, uint type, uint flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// Returns 64 lowercase hex characters: SHA-256 of the UTF-8 bytes, with BitConverter's
        /// dashes removed.
        /// </summary>
        private static string Hash(string v)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(v))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// The 64-character limit is checked before trimming, so surrounding spaces count toward
        /// it; "  Alice " becomes "alice".
        /// </summary>
        private static string NormalizeAccount(string a)
        {
            if (string.IsNullOrWhiteSpace(a) || a.Length > 64) throw new ArgumentException("账号无效");
            return a.Trim().ToLowerInvariant();
        }
        /// <summary>
        /// Accepts only https, or http on a loopback host, with a bare root path and no query,
        /// fragment or user info. The prefix hashes the scheme, host and any non-default port, and
        /// ends in "/" so account hashes or "account-index" can be appended.
        /// </summary>
        private static string OriginTarget(string origin)
        {
            Uri u = new Uri(origin, UriKind.Absolute);
            if (!(u.Scheme == "https" || (u.Scheme == "http" && u.IsLoopback))) throw new ArgumentException("业务服务必须使用可信来源");
            if (u.AbsolutePath != "/" || u.Query != "" || u.Fragment != "" || u.UserInfo != "") throw new ArgumentException("业务服务来源无效");
            return "Engineering.Employee.Business/" + Hash(u.GetLeftPart(UriPartial.Authority)) + "/";
        }
        private static string Target(string origin, string account)
        {
            return OriginTarget(origin) + Hash(NormalizeAccount(account));
        }
        /// <summary>
        /// Serializes writes for one user key and origin within the Local namespace. An abandoned
        /// mutex counts as acquired; after a 5-second wait the call fails without running the
        /// action.
        /// </summary>
        private static void Mutate(string origin, Action action)
        {
            string sid = Engineering.ClientUi.ClientInstance.UserKey();
            string name = @"Local\Engineering.Employee.BusinessVault." + sid + "." + Hash(OriginTarget(origin));
            using (Mutex mutex = new Mutex(false, name))
            {
                bool ok = false;
                try { ok = mutex.WaitOne(5000); }
                catch (AbandonedMutexException) { ok = true; }
                if (!ok) throw new InvalidOperationException("本机业务凭据正在处理，请稍后核对。");
                try { action(); } finally { if (ok) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Error 1168 means no index record and yields null. A record is accepted only with an
        /// empty blob and a name already in normalized form; a blank name throws ArgumentException
        /// from NormalizeAccount.
        /// </summary>
        public static string LastConfirmedAccount(string origin)
        {
            IntPtr ptr;
            if (!Read(OriginTarget(origin) + "account-index", 1, 0, out ptr))
            {
                int err = Marshal.GetLastWin32Error();
                if (err == 1168) return null;
                throw new InvalidOperationException("系统账号记录读取失败：" + err);
            }
            try
            {
                Credential c = (Credential)Marshal.PtrToStructure(ptr, typeof(Credential));
                if (c.CredentialBlobSize != 0 || c.UserName != NormalizeAccount(c.UserName)) throw new InvalidOperationException("系统账号记录范围不符");
                return c.UserName;
            }
            finally { CredFree(ptr); }
        }

        /// <summary>
        /// One index entry per origin; each save overwrites it, so only the most recently saved
        /// account is remembered.
        /// </summary>
        private static void RememberAccount(string origin, string account)
        {
            var c = new Credential
            {
                Type = 1, // CRED_TYPE_GENERIC
                TargetName = OriginTarget(origin) + "account-index",
                UserName = NormalizeAccount(account),
                CredentialBlob = IntPtr.Zero,
                CredentialBlobSize = 0,
                Persist = 2, // CRED_PERSIST_LOCAL_MACHINE
                Comment = "工程协同：此用户在本业务服务主动记住的账号（不含密码）"
            };
            if (!Write(ref c, 0)) throw new InvalidOperationException("系统账号记录保存失败：" + Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Error 1168 returns false. The stored name must match the normalized account, and the
        /// blob must be an even byte count of at most 512. UTF-16 uses two bytes per char, so a
        /// 10-character password (20 bytes) reads back as 10 chars.
        /// </summary>
        public static bool TryRead(string origin, string account, out string secret)
        {
            secret = null;
            IntPtr ptr;
            string target = Target(origin, account);
            if (!Read(target, 1, 0, out ptr))
            {
                int err = Marshal.GetLastWin32Error();
                if (err == 1168) return false;
                throw new InvalidOperationException("系统凭据读取失败：" + err);
            }
            try
            {
                Credential c = (Credential)Marshal.PtrToStructure(ptr, typeof(Credential));
                if (c.UserName != NormalizeAccount(account) || c.CredentialBlobSize > 512 || c.CredentialBlobSize % 2 != 0)
                    throw new InvalidOperationException("系统凭据范围不符");
                secret = Marshal.PtrToStringUni(c.CredentialBlob, (int)c.CredentialBlobSize / 2);
                return true;
            }
            finally { CredFree(ptr); }
        }

        /// <summary>
        /// The 128-character cap keeps the blob at no more than 256 bytes, inside TryRead's
        /// 512-byte limit.
        /// </summary>
        public static void SaveConfirmed(string origin, string account, string secret)
        {
            if (string.IsNullOrEmpty(secret) || secret.Length > 128) throw new ArgumentException("密码长度无效");
            Mutate(origin, () =>
            {
                byte[] raw = Encoding.Unicode.GetBytes(secret);
                IntPtr ptr = Marshal.AllocHGlobal(raw.Length);
                try
                {
                    Marshal.Copy(raw, 0, ptr, raw.Length);
                    var c = new Credential
                    {
                        Type = 1, // CRED_TYPE_GENERIC
                        TargetName = Target(origin, account),
                        UserName = NormalizeAccount(account),
                        CredentialBlob = ptr,
                        CredentialBlobSize = (uint)raw.Length,
                        Persist = 2, // CRED_PERSIST_LOCAL_MACHINE
                        Comment = "工程协同：用户主动记住的已验证业务密码"
                    };
                    if (!Write(ref c, 0)) throw new InvalidOperationException("系统凭据保存失败：" + Marshal.GetLastWin32Error());
                }
                finally
                {
                    // The unmanaged copy is zeroed before it is freed, and the managed array is
                    // cleared too, whether or not Write succeeded.
                    for (int i = 0; i < raw.Length; i++) Marshal.WriteByte(ptr, i, 0);
                    Marshal.FreeHGlobal(ptr);
                    Array.Clear(raw, 0, raw.Length);
                }
                // Reached only after a successful Write, since a failed write throws first; the
                // index therefore never names an account whose secret was not stored.
                RememberAccount(origin, account);
            });
        }
        /// <summary>
        /// A missing secret is not an error. The index is removed only if it names this same
        /// normalized account, so clearing another account keeps it.
        /// </summary>
        public static void Clear(string origin, string account)
        {
            Mutate(origin, () =>
            {
                if (!Delete(Target(origin, account), 1, 0))
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err != 1168) throw new InvalidOperationException("系统凭据清除失败：" + err);
                }
                // A malformed index record throws here after the secret is already deleted.
                string last = LastConfirmedAccount(origin);
                if (last == NormalizeAccount(account) && !Delete(OriginTarget(origin) + "account-index", 1, 0))
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err != 1168) throw new InvalidOperationException("系统账号记录清除失败：" + err);
                }
            });
        }
    }
}
