/*
 * Persists the login as JSON in device.json in the app data folder. Server and email are kept as
 * plain strings, while the token is DPAPI-encrypted and base64-encoded. Save restricts the folder
 * first, then writes a temp file and moves it over the old one. Load logs any failure and returns
 * null, which callers treat as no login. Clear deletes the file and ignores errors.
 */
using System.Text;
using System.Text.Json;

namespace WinTools.Core;

/// <summary>
/// Хранение входа. Файл лежит в папке данных, закрытой ACL, а сам токен шифруется DPAPI.
/// </summary>
public static class TokenStore
{
    static string FilePath => Path.Combine(Paths.AppData, "device.json");

    public record Saved(string Server, string Email, string Token);

    public static Saved? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // A missing server or email becomes "", but a missing token makes the whole login
            // null.
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
            if (d == null || !d.TryGetValue("token", out var enc)) return null;
            // Because the key is machine-bound, a file copied to another computer fails here and
            // Load returns null.
            var plain = Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(enc)));
            return new Saved(d.GetValueOrDefault("server", ""), d.GetValueOrDefault("email", ""), plain);
        }
        catch (Exception e)
        {
            Log.Error("токен не прочитан", e);
            return null;
        }
    }

    public static void Save(string server, string email, string token)
    {
        // The folder is restricted before writing, so the new file picks up its ACL through object
        // inheritance.
        SecureDir(Paths.AppData);
        var enc = Convert.ToBase64String(Dpapi.Protect(Encoding.UTF8.GetBytes(token)));
        var doc = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["server"] = server,
            ["email"] = email,
            ["token"] = enc,
            ["saved"] = DateTime.UtcNow.ToString("o"),
        });
        // Writing to a temp file and moving it with overwrite keeps a half-written device.json
        // from replacing the previous one.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, doc);
        File.Move(tmp, FilePath, true);
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    /// <summary>
    /// Папка данных и лога: администраторы и система, наследование сброшено.
    /// </summary>
    public static void SecureDir(string dir)
    {
        // Creating the directory sits outside the try, so its failure reaches the caller, while
        // ACL errors below are only logged.
        Directory.CreateDirectory(dir);
        try
        {
            var di = new DirectoryInfo(dir);
            var sec = new System.Security.AccessControl.DirectorySecurity();
            // Inherited rules are blocked and not copied, so after SetAccessControl only the two
            // rules added below grant access.
            sec.SetAccessRuleProtection(true, false); // уйти от наследования
            var inherit = System.Security.AccessControl.InheritanceFlags.ContainerInherit
                        | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
            foreach (var sid in new[] {
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
                System.Security.Principal.WellKnownSidType.LocalSystemSid })
            {
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    inherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            }
            // If this fails, Save still goes on and writes the token into a folder with default
            // permissions.
            di.SetAccessControl(sec);
        }
        catch (Exception e) { Log.Error("права папки данных", e); }
    }
}
