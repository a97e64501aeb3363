/*
 * Callback signature passing the session as a plain object.
 */
namespace RenneDor
{
    public delegate void OnSessionClosing(object session);
}
