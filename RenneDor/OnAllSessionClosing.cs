/*
 * Callback signature with no parameters and no return value.
 */
namespace RenneDor
{
    public delegate void OnAllSessionClosing();
}
