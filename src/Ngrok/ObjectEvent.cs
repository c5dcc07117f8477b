/*
 * Empty event-argument base that the forwarding event payloads derive from.
 */
namespace System.SmProPub.Event
{
    public class ObjectEvent : EventArgs
    {
    }
}
