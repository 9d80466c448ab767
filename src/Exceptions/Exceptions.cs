using System;

namespace Entanglement.Exceptions
{
    /// <summary>
    /// A message only the host handles reached a client.
    /// </summary>
    public class ExpectedServerException : Exception
    {
    }

    /// <summary>
    /// A message only clients handle reached the host.
    /// </summary>
    public class ExpectedClientException : Exception
    {
    }
}
