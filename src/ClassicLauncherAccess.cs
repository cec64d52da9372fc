/*
 * Trades a username and password for a device token, revokes that token, and swaps it for a
 * short-lived game ticket, all as JSON POSTs to the account service over HTTPS. Remember and
 * Forget call Post directly. PrepareGameTicket first checks the game folder's Interface.u digest,
 * then posts "play", validates the reply and passes it to WriteGameTicket, which writes
 * EvrotorPlay.ini in the game folder. Post is the only network path and turns a 401 reply into an
 * InvalidDataException so callers can ask for the access to be saved again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class ClassicLauncherAccess
{
    private const string Origin = "https://game-portal.example";
    private const string DeviceInterfaceHash =
        "1D40661D70EE07FBCFB43AAB93712364887800E1A479BEB1B507664E9E8861B3";

    /// <summary>
    /// The Session is built from the name in the reply, not the one typed; a missing key throws
    /// KeyNotFoundException and a malformed value fails in the Session constructor.
    /// </summary>
    internal static ClassicSavedAccount.Session Remember(string username,
                                                         string password)
    {
        Dictionary<string, object> response = Post("remember", new
        {
            username, password
        });
        return new ClassicSavedAccount.Session((string)response["username"],
                                               (string)response["deviceToken"]);
    }

    /// <summary>
    /// Only the device token is sent; Post returns null for a 204 reply to this action, and that
    /// result is ignored here.
    /// </summary>
    internal static void Forget(ClassicSavedAccount.Session account)
    {
        Post("forget", new { deviceToken = account.DeviceToken });
    }

    /// <summary>
    /// Takes the path of a file inside the game folder and returns the path of the ini file written
    /// next to it.
    /// </summary>
    internal static string PrepareGameTicket(string game,
                                             ClassicSavedAccount.Session account)
    {
        string gameFolder = Path.GetDirectoryName(game);
        // Interface.u must hash to DeviceInterfaceHash before the "play" request, so no ticket is
        // fetched for a folder whose file differs.
        if (EvrotorLauncher.Digest(Path.Combine(gameFolder, "Interface.u")) !=
            DeviceInterfaceHash)
        {
            throw new InvalidDataException("Esta instalación de Classic " +
                "necesita la actualización de acceso guardado.");
        }
        Dictionary<string, object> response = Post("play", new {
            deviceToken = account.DeviceToken
        });
        string username = (string)response["username"];
        string ticket = (string)response["ticket"];
        // Convert.ToInt64 accepts whichever numeric type the deserializer produced; the value is
        // compared as Unix milliseconds.
        long expiresAt = Convert.ToInt64(response["expiresAt"]);
        // The reply's name must equal the stored one ignoring case, and the ticket must be a tilde
        // plus exactly 15 letters, digits, underscores or hyphens (16 characters). It must also
        // not have expired already: an expiresAt equal to the current millisecond is rejected.
        if (!string.Equals(username, account.Username,
                           StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(ticket, @"\A~[A-Za-z0-9_-]{15}\z") ||
            expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            throw new InvalidDataException("La sesión de juego no es válida. " +
                                           "Vuelve a abrir Cuenta.");
        }
        string path = Path.Combine(gameFolder, "EvrotorPlay.ini");
        WriteGameTicket(path, username, ticket);
        return path;
    }

    /// <summary>
    /// Both values are re-checked because they are written verbatim into the ini, so these patterns
    /// keep line breaks and other characters out of the file.
    /// </summary>
    internal static void WriteGameTicket(string path, string username,
                                         string ticket)
    {
        if (!Regex.IsMatch(username, @"\A[a-zA-Z0-9_]{3,14}\z") ||
            !Regex.IsMatch(ticket, @"\A~[A-Za-z0-9_-]{15}\z"))
        {
            throw new InvalidDataException("La sesión de juego no es válida.");
        }
        // An existing target that is a reparse point, such as a symbolic link or junction, is
        // refused before it would be deleted and replaced.
        if (File.Exists(path) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("La carpeta de acceso de Classic " +
                                           "no es válida.");
        }

        // The content goes to a uniquely named sibling first, so a failed write never leaves a
        // partial ticket at path.
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N");
        SecurityIdentifier owner = WindowsIdentity.GetCurrent().User;
        FileSecurity security = new FileSecurity();
        // The new file's ACL drops inherited entries and grants only the current user full
        // control.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(owner,
            FileSystemRights.FullControl, AccessControlType.Allow));
        try
        {
            // CreateNew throws if the temporary name already exists instead of opening that file.
            using (FileStream stream = new FileStream(temporaryPath,
                       FileMode.CreateNew, FileSystemRights.Write,
                       FileShare.None, 4096, FileOptions.None, security))
            using (StreamWriter writer = new StreamWriter(
                       stream, Encoding.ASCII))
            {
                writer.WriteLine("[Evrotor]");
                writer.WriteLine("Account=" + username);
                writer.WriteLine("Ticket=" + ticket);
            }
            // File.Move throws when the destination exists, so any old ticket is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporaryPath, path);
        }
        finally
        {
            // After a successful Move the temporary file is gone, so this only removes leftovers
            // from a failed write.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Serializes data to JSON, posts it to Origin plus "/api/cuentas/launcher/" plus action, and
    /// returns the reply object as a dictionary, or null for a 204 reply to "forget".
    /// </summary>
    private static Dictionary<string, object> Post(string action, object data)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(data));
        try
        {
            // This setting is process-wide, so it also applies to any other web request made by
            // this program.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                Origin + "/api/cuentas/launcher/" + action);
            request.Method = "POST";
            request.Headers["Origin"] = Origin;
            request.Accept = "application/json";
            request.ContentType = "application/json";
            // A 3xx reply is not followed; it reaches the status check below and is rejected.
            request.AllowAutoRedirect = false;
            // Timeout covers obtaining the request stream and the response (12 s);
            // ReadWriteTimeout covers each read or write on the streams (10 s).
            request.Timeout = 12000;
            request.ReadWriteTimeout = 10000;
            request.ContentLength = payload.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(payload, 0, payload.Length);
            using (HttpWebResponse response =
                       (HttpWebResponse)request.GetResponse())
            {
                // A 204 is accepted only for "forget"; for any other action it falls through to
                // the next check and throws.
                if (response.StatusCode == HttpStatusCode.NoContent &&
                    action == "forget")
                    return null;
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new WebException("Respuesta inesperada de Evrotor.");
                using (StreamReader reader = new StreamReader(
                           response.GetResponseStream(), Encoding.UTF8))
                    return serializer.Deserialize<Dictionary<string, object>>(
                        reader.ReadToEnd());
            }
        }
        catch (WebException exception)
        {
            // Error statuses arrive here with the response attached; timeouts and connection
            // failures carry none.
            HttpWebResponse response = exception.Response as HttpWebResponse;
            try
            {
                if (response != null &&
                    response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // This replaces the WebException for 401 only, while the finally below still
                    // closes the response.
                    throw new InvalidDataException(
                        "El acceso guardado no es válido. Entra en Cuenta " +
                        "para volver a guardarlo.");
                }
                // Every other failure is rethrown unchanged, with its original stack trace.
                throw;
            }
            finally
            {
                if (response != null) response.Close();
            }
        }
        finally
        {
            // Runs on every exit, including after a successful return, so the serialized
            // credentials do not stay in this buffer.
            Array.Clear(payload, 0, payload.Length);
        }
    }
}
