namespace RalviTec.Core.Files;

/// <summary>Asks whether the given file may be overwritten.</summary>
public delegate System.Nullable<bool> OverwriteQuestion(string file);
