/*
 * Holds the wrapped client object. Wrappers that cache it in their own field ignore later
 * reassignments of ClientObject.
 */
namespace EvroZa.Network.Model
{
    public class ClientObjectBase<T>
    {
        public T ClientObject { get; set; }

        protected ClientObjectBase(T clientObject)
        {
            ClientObject = clientObject;
        }
    }
}
