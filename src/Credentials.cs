/*
 * Keeps one email and password pair in a single per-user file, protected with ProtectedData for
 * the current user. Save writes the pair, Read returns it or null, and Forget deletes the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

sealed class Credentials
{
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeldetraDesktopManager");
    // The email and password, protected together for the current user.
    private static readonly string Store = Path.Combine(Folder, "account.dat");
    public readonly string Email, Password;

    private Credentials(string email, string password)
    {
        Email = email;
        Password = password;
    }

    public static Credentials Read()
    {
        try
        {
            // The text is split at the first newline only, so any later newlines stay in the
            // password. A missing or unreadable file, one protected for another user, or text with
            // no newline throws into the catch, and the caller gets null.
            string[] parts = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Store), null, DataProtectionScope.CurrentUser)).Split(new[] { '\n' }, 2);
            return new Credentials(parts[0], parts[1]);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string email, string password)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(Store, ProtectedData.Protect(Encoding.UTF8.GetBytes(email + "\n" + password), null, DataProtectionScope.CurrentUser));
    }

    public static void Forget()
    {
        if (File.Exists(Store)) File.Delete(Store);
    }
}
