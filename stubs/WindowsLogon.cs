// Stand-in for the Windows logon service: advapi32 LogonUser, the access token handles it hands out,
// and kernel32 DuplicateHandle/CloseHandle on them. These machines have no Windows sign-in service, so
// the users come from the users file Data/users.txt in the program's folder: one "user:password" or
// "DOMAIN\user:password" a line, '#' starting a comment line. A user written without a domain signs in
// under any domain; user and domain names compare ignoring case, passwords exactly. A token is a number
// standing for the signed-in user until it is closed.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public static class WindowsLogon
    {
        public const int ERROR_LOGON_FAILURE = 1326;

        private static readonly Dictionary<int, string> tokens = new Dictionary<int, string>();
        private static int lastToken = 0x100;

        public static string UsersFile
        {
            get { return Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"), "users.txt"); }
        }

        /// <summary>The password the users file gives the user in that domain, null when it names no such user.</summary>
        public static string FindPassword(string user, string domain)
        {
            if (string.IsNullOrEmpty(user) || !File.Exists(UsersFile))
                return null;

            foreach (string line in File.ReadAllLines(UsersFile))
            {
                int colon = line.IndexOf(':');
                if (line.TrimStart().StartsWith("#") || colon < 0)
                    continue;

                string name = line.Substring(0, colon).Trim();
                int slash = name.IndexOf('\\');
                if (slash >= 0 && !string.Equals(name.Substring(0, slash), domain ?? "", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.Equals(name.Substring(slash + 1), user, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1);
            }

            return null;
        }

        /// <summary>LogonUser: a new token when the users file holds the user with that password.</summary>
        public static bool LogonUser(string user, string domain, string password, out IntPtr token, out int lastError)
        {
            string expected = FindPassword(user, domain);
            if (expected == null || expected != password)
            {
                token = IntPtr.Zero;
                lastError = ERROR_LOGON_FAILURE;
                return false;
            }

            token = OpenToken(domain + "\\" + user);
            lastError = 0;
            return true;
        }

        public static IntPtr OpenToken(string fullUserName)
        {
            lock (tokens)
            {
                lastToken += 4;
                tokens[lastToken] = fullUserName;
                return new IntPtr(lastToken);
            }
        }

        /// <summary>DuplicateHandle: a second handle to the same token (zero for a handle not open).</summary>
        public static IntPtr DuplicateHandle(IntPtr handle)
        {
            string user;
            lock (tokens)
                if (!tokens.TryGetValue(handle.ToInt32(), out user))
                    return IntPtr.Zero;
            return OpenToken(user);
        }

        public static bool CloseHandle(IntPtr handle)
        {
            lock (tokens)
                return tokens.Remove(handle.ToInt32());
        }
    }
}
