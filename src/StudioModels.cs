/*
 * Declares a minimal named-document contract and the kinds of media items the studio handles.
 */
namespace SeldaNex
{
    public interface IStudioDoc
    {
        string Name { get; set; }
    }

    public enum MediaType
    {
        Video,
        Image,
        Audio,
        PowerPoint,
        CG,
        Unknown,
        LiveSource,
        WebPage,
        WindowCapture
    }
}
