/*
 * An empty model type whose only member is a parameterless constructor.
 */
namespace ElteTo.Model
{
    public class MessageFollow
    {
        public MessageFollow()
        {
        }
    }
}
