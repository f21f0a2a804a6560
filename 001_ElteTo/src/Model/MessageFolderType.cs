/*
 * Enum listing the kinds of message folder, from unknown to root.
 */
namespace ElteTo.Model
{
    public enum MessageFolderType
    {
        unknown,
        root,
    }
}
