/*
 * Declares a settable long PID for records identified by that number.
 */
namespace EvroZa.DbModel
{
    public interface IKey
    {
        long PID { get; set; }
    }
}
