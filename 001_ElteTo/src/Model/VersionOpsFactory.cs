/*
 * Maps a create, update or delete state string to the add, modify or remove operation.
 */
namespace ElteTo.Model
{
    public enum VersionOperation
    {
        Add,
        Modify,
        Remove,
    }

    public enum VersionStatus
    {
        create,
        update,
        delete,
    }

    public class VersionOpsFactory
    {
        public static VersionOperation FromState(string state)
        {
            // Parsing ignores case, so "Update" gives Modify. An unknown name throws from
            // Enum.Parse, while a numeric string such as "7" parses to an undefined value and
            // reaches the NotSupportedException below.
            var ops = System.Enum.Parse(typeof(VersionStatus), state, true);
            switch ((VersionStatus)ops)
            {
                case VersionStatus.create:
                    return VersionOperation.Add;
                case VersionStatus.update:
                    return VersionOperation.Modify;
                case VersionStatus.delete:
                    return VersionOperation.Remove;
            }
            throw new System.NotSupportedException();
        }
    }
}
