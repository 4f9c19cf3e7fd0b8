namespace GalneVex
{
    /// <summary>
    /// Notifies about an event.
    /// </summary>
    public delegate void EventNotify(EventInfo info);
}
