using System;
using System.Text.Json.Nodes;
using Valberex.Domain;

namespace Valberex.Application;

/// <summary>
/// Raised when a save file's format version is not supported.
/// </summary>
public sealed class UnsupportedSaveVersionException : Exception
{
    public UnsupportedSaveVersionException(int version)
        : base($"Unsupported save version: {version}.")
    {
    }
}

/// <summary>
/// Status carries the load outcome; Message gives the accompanying text.
/// </summary>
public sealed record SaveLoadResult(SaveLoadStatus Status, PlayerProfile? Profile, string Message);

public sealed record SaveWriteResult(bool Success, string Message);

/// <summary>
/// NotFound is the default value; only Loaded and RecoveredBackup carry a profile.
/// </summary>
public enum SaveLoadStatus { NotFound, Loaded, RecoveredBackup, Corrupt, UnsupportedVersion, AccessDenied }

/// <summary>
/// The persistence port; services adopt a profile only after Save succeeds.
/// </summary>
public interface ISaveGameService
{
    SaveWriteResult Save(PlayerProfile profile);
    SaveLoadResult Load();
}

/// <summary>
/// One forward step on the raw save JSON: Migrate receives a save whose version is FromVersion
/// and returns the object for ToVersion.
/// </summary>
public interface ISaveMigration
{
    int FromVersion { get; }
    int ToVersion { get; }
    JsonObject Migrate(JsonObject save);
}
