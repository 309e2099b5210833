using System.Collections.Generic;

namespace Nvr;

/// <summary>Ask for the folders a recordings folder can live in.</summary>
/// <param name="Path">The folder to look in; blank to look at the start choices.</param>
/// <param name="NewFolder">A folder to create there first, if any.</param>
public sealed record ListFoldersRequest(string Type, string Path, string? NewFolder = null);

/// <summary>Folders we could save recordings in.</summary>
/// <param name="Path">The folder those '<paramref name="Folders"/>' are in; blank for the start choices.</param>
/// <param name="Parent">The folder above that one, or blank when it is the top.</param>
public sealed record FoldersMessage(string Type, string Path, string Parent, List<string> Folders, string Problem);
