using System;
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
public sealed record SaveLoadResult(SaveLoadStatus Status, PlayerProfile Profile, string Message);

public sealed record SaveWriteResult(bool Success, string Message);
