/*
 * Decides whether a path is a presentation by matching its extension, ignoring case, against a
 * fixed list.
 */
namespace SeldaNex;

public static class PresentationService
{
    public static bool IsPresentation(string path)
        => new[]
        {
            ".ppt", ".pptx", ".pps", ".ppsx", ".pptm", ".odp", ".otp", ".sxi"
        }.Contains(
            Path.GetExtension(path),
            StringComparer.OrdinalIgnoreCase
        );
}
