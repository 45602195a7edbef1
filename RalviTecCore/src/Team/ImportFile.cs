/*
 * Reads an import file as either server sources or a team bundle, choosing the reader by whether
 * the file begins with the source file's magic bytes.
 */
using System;
using System.Collections.Generic;

namespace RalviTec.Core.Team;

public sealed record ImportFile(TeamBundle? Team, List<ServerSource>? Sources)
{
	public static ImportFile Read(string path, string password)
	{
		// Only the magic's length is read; a shorter file leaves the rest zero instead of
		// throwing.
		var magic = new byte[SourceFile.Magic.Length];
		using (var stream = System.IO.File.OpenRead(path))
			stream.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false);

		return magic.AsSpan().SequenceEqual(SourceFile.Magic)
			? new(null, SourceFile.Read(path, password))
			: new(TeamFile.Read(path, password), null);
	}
}
