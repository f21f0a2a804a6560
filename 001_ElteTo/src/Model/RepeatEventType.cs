/*
 * Enum listing how a schedule event repeats, from none to monthly.
 */
namespace ElteTo.Model
{
    public enum RepeatEventType {
        none,
        day,
        weekday,
        week,
        firstweek,
        secondweek,
        thirdweek,
        fourthweek,
        lastweek,
        month
    }
}
