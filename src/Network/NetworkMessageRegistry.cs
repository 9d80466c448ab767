using System;
using System.Collections.Generic;
using System.Reflection;

namespace Entanglement.Network
{
    /// <summary>
    /// The handler of every message type, and the dispatch of received bytes to them.
    /// </summary>
    public static class NetworkMessageRegistry
    {
        public static readonly NetworkMessageHandler[] handlers = new NetworkMessageHandler[256];

        private static readonly List<(NetworkMessageHandler handler, NetworkMessage message, long sender)> held =
            new List<(NetworkMessageHandler, NetworkMessage, long)>();

        /// <summary>
        /// Registers every handler class of the assembly except those marked NoAutoRegister.
        /// </summary>
        public static void RegisterHandlers(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(NetworkMessageHandler).IsAssignableFrom(type)
                    || type.IsDefined(typeof(Net.NoAutoRegisterAttribute), false))
                    continue;
                RegisterHandler((NetworkMessageHandler)Activator.CreateInstance(type));
            }
        }

        public static void RegisterHandler(NetworkMessageHandler handler)
        {
            byte? index = handler.MessageIndex;
            if (index == null)
                return;
            if (handlers[index.Value] != null && handlers[index.Value].GetType() != handler.GetType())
                EntangleLogger.Warn("[Net] Message type " + index.Value + " of " + handler.GetType().Name + " replaces " + handlers[index.Value].GetType().Name);
            handlers[index.Value] = handler;
        }

        /// <summary>
        /// Hands received bytes to the handler of their first byte. While a level loads, the
        /// handler's attributes decide whether the message is held, dropped or handled now.
        /// </summary>
        public static void Dispatch(byte[] bytes, long sender)
        {
            if (bytes == null || bytes.Length == 0)
                return;
            NetworkMessageHandler handler = handlers[bytes[0]];
            if (handler == null)
            {
                EntangleLogger.Debug("[Net] Dropped a message of unknown type " + bytes[0] + " from " + sender);
                return;
            }

            NetStats.CountRead(bytes[0]);
            var message = new NetworkMessage { messageType = bytes[0], messageData = new byte[bytes.Length - 1] };
            Buffer.BlockCopy(bytes, 1, message.messageData, 0, message.messageData.Length);

            if (SceneLoader.loading)
            {
                Type type = handler.GetType();
                if (type.IsDefined(typeof(Net.SkipHandleOnLoadingAttribute), false))
                    return;
                if (type.IsDefined(typeof(Net.HandleOnLoadedAttribute), false))
                {
                    held.Add((handler, message, sender));
                    return;
                }
            }
            Handle(handler, message, sender);
        }

        /// <summary>
        /// Handles the messages held during the load, in the order they came.
        /// </summary>
        public static void HandleHeld()
        {
            var now = held.ToArray();
            held.Clear();
            foreach (var entry in now)
                Handle(entry.handler, entry.message, entry.sender);
        }

        private static void Handle(NetworkMessageHandler handler, NetworkMessage message, long sender)
        {
            try
            {
                handler.HandleMessage(message, sender);
            }
            catch (Exception e)
            {
                EntangleLogger.Error("[Net] " + handler.GetType().Name + " failed on a message from " + sender + ": " + e);
            }
        }
    }
}
