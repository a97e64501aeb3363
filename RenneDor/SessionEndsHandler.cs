/*
 * Callback signature given the Guid of the session that ended.
 */
namespace RenneDor
{
    using System;

    public delegate void SessionEndsHandler(Guid sessionID);
}
