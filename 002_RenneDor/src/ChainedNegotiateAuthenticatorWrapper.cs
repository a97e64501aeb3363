namespace RenneDor
{
    using System;

    public class ChainedNegotiateAuthenticatorWrapper : MarshalByRefObject
    {
    }
}
