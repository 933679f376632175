/*
 * Keeps one AuthTokens session as JSON in a single file, and checks it with
 * AccountApiClient.ValidTokens on both read and write. Save writes a randomly named temp file
 * beside the target, flushes it to disk, then moves it over the session file. Load deletes the
 * file when it is too large, unparseable or invalid. Clear also removes temp files left behind by
 * interrupted saves.
 */
using System.Text.Json;
using Valberex.Application.Accounts;
namespace Valberex.Infrastructure.Accounts;
/// <summary>Single private session file; on Unix, the folder and file are limited to the owner.</summary>
public sealed class FileAccountSessionStore(string path) : IAccountSessionStore
{
    private readonly string _path = Path.GetFullPath(path);
    /// <summary>Returns null for oversized, corrupt or invalid input and deletes it.</summary>
    public AuthTokens? Load()
    {
        if (!File.Exists(_path)) return null;

        // The size check comes before any read, so a file over 16384 bytes is never loaded into
        // memory.
        if (new FileInfo(_path).Length > 16*1024)
        {
            Clear();
            return null;
        }
        try
        {
            // A file holding the JSON literal null deserializes to null and is deleted below. Only
            // JsonException is caught, so I/O errors reach the caller.
            AuthTokens? tokens = JsonSerializer.Deserialize<AuthTokens>(File.ReadAllText(_path));
            if (tokens is not null && AccountApiClient.ValidTokens(tokens)) return tokens;

            Clear();
            return null;
        }
        catch (JsonException)
        {
            Clear();
            return null;
        }
    }
    public void Save(AuthTokens session)
    {
        if (!AccountApiClient.ValidTokens(session)) throw new ArgumentException("Invalid account session.");

        string folder = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(folder);
        // The folder mode is reset to owner-only on every save, even when the folder already
        // existed.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The "N" format gives 32 hex digits with no dashes; Clear recognises leftovers by exactly
        // this shape.
        string temp = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew makes a name collision throw instead of writing into an existing file.
            FileStreamOptions options = new() { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

            using (FileStream stream = new(temp, options))
            {
                JsonSerializer.Serialize(stream, session);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only deletes it when writing
            // or moving failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    /// <summary>Removes the session file and every leftover temp file written for it.</summary>
    public void Clear()
    {
        // A missing session file is not an error, and a missing folder is swallowed below.
        try
        {
            File.Delete(_path);
            string folder = Path.GetDirectoryName(_path)!;
            string prefix = Path.GetFileName(_path) + ".";
            foreach (string residue in Directory.EnumerateFiles(folder, $"{prefix}*.tmp"))
            {
                string name = Path.GetFileName(residue);
                // The slice drops the prefix and ".tmp", and only files whose middle part is a
                // valid GUID are deleted.
                if (Guid.TryParseExact(name[prefix.Length..^4], "N", out _)) File.Delete(residue);
            }
        }
        catch (DirectoryNotFoundException) { }
    }
}
