/*
 * Keeps saved logins in one JSON file and matches them by server URL, ignoring case. Each lookup
 * or change reads the whole file through Read and edits the list in memory. Save and Delete then
 * give the full list to Write, which rewrites the file. Nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ProjectMomentum.Client.Security
{
    /// <summary>
    /// Saved logins, one per server URL, in one file under the data folder that only this user
    /// may read. None of the members throws; a store that cannot be written reports false.
    /// </summary>
    public static class SecureCredentialStore
    {
        /// <summary>
        /// JsonUtility uses these public field names as JSON keys, so renaming a field leaves that
        /// value empty when older files are loaded.
        /// </summary>
        [Serializable]
        private sealed class SavedLogin
        {
            public string serverUrl;
            public string username;
            public string password;
        }

        [Serializable]
        private sealed class SavedLogins
        {
            public SavedLogin[] logins;
        }

        private static string StorePath => Path.Combine(Application.persistentDataPath, "credentials.json");

        /// <summary>
        /// True where the file can be kept readable by this user only: on Unix through its mode,
        /// elsewhere through the per-user data folder.
        /// </summary>
        public static bool IsSupported => !Application.isMobilePlatform;

        /// <summary>
        /// Returns the first match; with no match, both outs stay null.
        /// </summary>
        public static bool TryLoad(string serverUrl, out string username, out string password)
        {
            username = null;
            password = null;
            foreach (var login in Read())
            {
                if (string.Equals(login.serverUrl, serverUrl, StringComparison.OrdinalIgnoreCase))
                {
                    username = login.username;
                    password = login.password;
                    return true;
                }
            }

            return false;
        }

        public static bool Save(string serverUrl, string username, string password)
        {
            if (!IsSupported)
            {
                return false;
            }

            var logins = Read();
            logins.RemoveAll(login => string.Equals(login.serverUrl, serverUrl, StringComparison.OrdinalIgnoreCase));
            logins.Add(new SavedLogin { serverUrl = serverUrl, username = username, password = password });
            return Write(logins);
        }

        public static void Delete(string serverUrl)
        {
            var logins = Read();
            // Write runs only when an entry was removed, so deleting an unknown URL leaves the
            // file untouched.
            if (logins.RemoveAll(login => string.Equals(login.serverUrl, serverUrl, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                Write(logins);
            }
        }

        private static List<SavedLogin> Read()
        {
            try
            {
                if (!File.Exists(StorePath))
                {
                    return new List<SavedLogin>();
                }

                // A missing file, a failed read or text JsonUtility rejects gives an empty list,
                // so a later Save replaces the file with just the new entry.
                var stored = JsonUtility.FromJson<SavedLogins>(File.ReadAllText(StorePath));
                return new List<SavedLogin>(stored?.logins ?? Array.Empty<SavedLogin>());
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
            {
                return new List<SavedLogin>();
            }
        }

        private static bool Write(List<SavedLogin> logins)
        {
            try
            {
                var path = StorePath;
                if (!File.Exists(path))
                {
                    // The empty file is created first so its mode can be set before any logins are
                    // written to it.
                    File.WriteAllText(path, string.Empty);
                }

                if (!OperatingSystem.IsWindows())
                {
                    // Sets the mode to 0600, owner read and write only, again on every write.
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }

                File.WriteAllText(path, JsonUtility.ToJson(new SavedLogins { logins = logins.ToArray() }));
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
