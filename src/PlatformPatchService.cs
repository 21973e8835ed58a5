/*
 * Declares the data shapes for a platform patch. A manifest moves from a source version to a
 * target version and lists the files with their SHA-256 and size, plus the paths to delete.
 * ResultatPatch carries a success flag and a message.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace EvraNex.Launcher.Services;

public sealed class PatchFileEntry
{
    public string Path { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public long Size { get; set; }
}

public sealed class PlatformPatchManifest
{
    public int Schema { get; set; } = 1;

    public int PlateformeId { get; set; }

    public string Slug { get; set; } = "";

    public string VersionSource { get; set; } = "";

    public string VersionCible { get; set; } = "";

    /// <summary>
    /// Both lists start empty, so a newly constructed manifest never has a null Files or Delete.
    /// </summary>
    public List<PatchFileEntry> Files { get; set; } = new();

    public List<string> Delete { get; set; } = new();
}

public sealed class ResultatPatch
{
    public bool Succes { get; init; }

    public string Message { get; init; } = "";

    /// <summary>
    /// Reussi leaves Message empty, and only Echec carries text.
    /// </summary>
    public static ResultatPatch Reussi() =>
        new() { Succes = true };

    public static ResultatPatch Echec(string message) =>
        new() { Succes = false, Message = message };
}
