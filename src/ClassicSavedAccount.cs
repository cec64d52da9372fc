/*
 * Keeps one username and device token per Windows user in a DPAPI-encrypted file, by default
 * account.dat under a "L2 Evrotor Classic" folder in local application data. Session validates
 * both values when it is constructed, so whatever Read returns or Save writes passes the same
 * format rules. Read, Save and Forget refuse reparse points before touching the file, and Save
 * writes through a temporary sibling file before swapping it in.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class ClassicSavedAccount
{
    /// <summary>
    /// An immutable pair: the name has 3 to 14 letters, digits or underscores, and the token has
    /// exactly 64 lowercase hex characters, so neither can contain the newline that separates them
    /// on disk.
    /// </summary>
    internal sealed class Session
    {
        internal readonly string Username;
        internal readonly string DeviceToken;

        internal Session(string username, string deviceToken)
        {
            if (username == null ||
                !Regex.IsMatch(username, @"\A[a-zA-Z0-9_]{3,14}\z") ||
                deviceToken == null ||
                !Regex.IsMatch(deviceToken, @"\A[0-9a-f]{64}\z"))
            {
                throw new InvalidDataException("Acceso de Evrotor no válido.");
            }
            Username = username;
            DeviceToken = deviceToken;
        }
    }

    /// <summary>
    /// Must be the same for Protect and Unprotect; a file saved with different entropy fails to
    /// decrypt in Read.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.ASCII.GetBytes("L2 Evrotor Classic device access 1");
    private readonly string path;

    internal ClassicSavedAccount()
        : this(Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.LocalApplicationData),
              "L2 Evrotor Classic", "account.dat"))
    {}

    internal ClassicSavedAccount(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// Returns null when no file exists; CurrentUser scope means only the same Windows user can
    /// decrypt the file.
    /// </summary>
    internal Session Read()
    {
        if (!File.Exists(path)) return null;
        RejectLink(path);
        // Files over 4096 bytes are rejected before they are read into memory.
        if (new FileInfo(path).Length > 4096L)
            throw new InvalidDataException("Acceso de Evrotor no válido.");
        byte[] plain = ProtectedData.Unprotect(
            File.ReadAllBytes(path), Entropy,
            DataProtectionScope.CurrentUser);
        try
        {
            // Exactly one separator is allowed: "name\n" plus a 64-character token splits into 2
            // parts, while a trailing newline would give 3 and be rejected.
            string[] values = Encoding.ASCII.GetString(plain).Split('\n');
            if (values.Length != 2)
                throw new InvalidDataException("Acceso de Evrotor no válido.");
            return new Session(values[0], values[1]);
        }
        finally
        {
            Array.Clear(plain, 0, plain.Length);
        }
    }

    internal void Save(Session account)
    {
        // The folder is created first, then checked, so a link already standing at that location
        // is caught.
        string parent = Directory.CreateDirectory(
            Path.GetDirectoryName(path)).FullName;
        RejectLink(parent);
        RejectLink(path);
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N");
        byte[] data = Encoding.ASCII.GetBytes(
            account.Username + "\n" + account.DeviceToken);
        try
        {
            byte[] encrypted = ProtectedData.Protect(data, Entropy,
                DataProtectionScope.CurrentUser);
            using (FileStream stream = new FileStream(temporaryPath,
                       FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(encrypted, 0, encrypted.Length);
            // File.Replace swaps an existing file in place; when there is no file yet, Move is
            // used instead.
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        }
        finally
        {
            Array.Clear(data, 0, data.Length);
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Removes only the local file; revoking the token on the server is done by
    /// ClassicLauncherAccess.Forget.
    /// </summary>
    internal void Forget()
    {
        RejectLink(path);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Checks only the named entry's own attributes; a path that does not exist passes.
    /// </summary>
    private static void RejectLink(string file)
    {
        if ((File.Exists(file) || Directory.Exists(file)) &&
            (File.GetAttributes(file) &
             FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("La ubicación del acceso de " +
                                           "Evrotor no es válida.");
        }
    }
}
