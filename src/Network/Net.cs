using System;

namespace Entanglement.Network.Net
{
    /// <summary>
    /// A message of this handler that arrives while a level loads is held and handled once it has
    /// loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HandleOnLoadedAttribute : Attribute
    {
    }

    /// <summary>
    /// A message of this handler that arrives while a level loads is dropped.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SkipHandleOnLoadingAttribute : Attribute
    {
    }

    /// <summary>
    /// The handler is left out of the search at start and registered by hand.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NoAutoRegisterAttribute : Attribute
    {
    }
}
