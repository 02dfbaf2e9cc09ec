/*
 * Extension helpers that test flags on a ChangeReason value, which can hold several reasons at
 * once.
 */
namespace EvroZa
{
    public static class ChangeReasonUtil
    {
        public static bool IsFlag(this ChangeReason reason, ChangeReason flag) {
            return (reason & flag) == flag;
        }

        public static bool IsAdd(this ChangeReason reason) {
            // An add is any of the Add, AddInPlan or RestoreAdd flags.
            return reason.IsFlag(ChangeReason.Add) || reason.IsFlag(ChangeReason.AddInPlan) || reason.IsFlag(ChangeReason.RestoreAdd);
        }

        public static bool IsDelete(this ChangeReason reason) {
            return (reason & ChangeReason.Delete) == ChangeReason.Delete;
        }

        public static bool IsIncompleted(this ChangeReason reason) {
            return (reason & ChangeReason.Incompleted) == ChangeReason.Incompleted;
        }
    }
}
