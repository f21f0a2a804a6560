/*
 * Enums for a schedule event's kind and who may see it.
 */
namespace ElteTo.Model
{
    public enum ScheduleEventType
    {
        Normal,
        Banner,
        Repeat,
        Temporary,
    }

    public enum SchedulePublicType
    {
        Public,
        Private,
        Qualified,
    }
}
