/*
 * Five image size choices; SizeAuto comes first, so default(ImageSize) is SizeAuto.
 */
namespace AssistantDLL7
{
    public enum ImageSize
    {
        SizeAuto,
        Size512x512,
        Size1024x1024,
        Size1024x1536,
        Size1536x1024
    }
}
