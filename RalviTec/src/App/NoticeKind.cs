/*
 * Severity levels for notices; the key window passes Warning when asking to confirm an empty
 * passphrase.
 */
namespace RalviTec.App;

internal enum NoticeKind
{
    Info,
    Question,
    Warning,
    Error,
}
