/*
 * Tests for the message dispatcher, using three handlers on indices 200 to 202 that share one
 * payload handler. Each handler records what it handled in a shared static list, which the
 * constructor clears. Before every test the constructor makes sure the host is up and registers
 * the handlers. The tests check routing by first byte, recovery from a throwing handler, and which
 * messages are held, dropped or run while a level loads.
 */
using System;
using System.Collections.Generic;
using Entanglement.Network;
using Xunit;

namespace Entanglement.Tests
{
    public class DispatcherTests
    {
        /// <summary>
        /// Static so the handlers, which the registry creates outside any test instance, can write
        /// to it.
        /// </summary>
        public static readonly List<string> handled = new List<string>();

        public class TestData : NetworkMessageData
        {
            public byte value;
        }

        public abstract class TestHandler : NetworkMessageHandler<TestData>
        {
            /// <summary>
            /// The payload is the single value byte, placed after the type byte.
            /// </summary>
            public override NetworkMessage CreateMessage(TestData data) => new NetworkMessage { messageData = new[] { data.value } };

            public override void HandleMessage(NetworkMessage message, long sender)
            {
                // A zero payload makes the handler throw, which the logging test relies on.
                if (message.messageData[0] == 0) throw new InvalidOperationException("bad payload");
                handled.Add(GetType().Name + " " + message.messageData[0] + " from " + sender);
            }
        }

        public class PlainHandler : TestHandler { public override byte? MessageIndex => 200; }
        /// <summary>
        /// HeldHandler's messages are queued while loading, and SkippedHandler's are dropped.
        /// </summary>
        [Network.Net.HandleOnLoaded] public class HeldHandler : TestHandler { public override byte? MessageIndex => 201; }
        [Network.Net.SkipHandleOnLoading] public class SkippedHandler : TestHandler { public override byte? MessageIndex => 202; }

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every test.
        /// </summary>
        public DispatcherTests()
        {
            _ = TestGame.Host;
            handled.Clear();
            NetworkMessageRegistry.RegisterHandler(new PlainHandler());
            NetworkMessageRegistry.RegisterHandler(new HeldHandler());
            NetworkMessageRegistry.RegisterHandler(new SkippedHandler());
        }

        private static byte[] Bytes(byte type, byte value)
        {
            return NetworkMessage.CreateMessage(type, new TestData { value = value }).GetBytes();
        }

        [Fact]
        public void MessagesGoToTheHandlerOfTheirFirstByteAndUnknownTypesAreDropped()
        {
            // No handler is registered for 203, so no message can be built for it.
            Assert.Null(NetworkMessage.CreateMessage(203, new TestData()));
            // An unknown first byte is dropped without a call to any handler.
            NetworkMessageRegistry.Dispatch(new byte[] { 203, 1 }, 5);
            NetworkMessageRegistry.Dispatch(Bytes(200, 7), 5);

            Assert.Equal(new[] { "PlainHandler 7 from 5" }, handled);
        }

        [Fact]
        public void AThrowingHandlerIsLoggedAndTheNextMessageStillHandled()
        {
            // The exception is caught and logged inside Dispatch, so nothing is recorded and the
            // next call still goes through.
            NetworkMessageRegistry.Dispatch(Bytes(200, 0), 5);
            NetworkMessageRegistry.Dispatch(Bytes(200, 2), 5);

            Assert.Equal(new[] { "PlainHandler 2 from 5" }, handled);
        }

        [Fact]
        public void WhileLoadingHeldMessagesWaitForTheLevelSkippedOnesAreDroppedAndOthersRun()
        {
            // The loading flag decides whether held handlers run now or are queued.
            SceneLoader.loading = true;
            NetworkMessageRegistry.Dispatch(Bytes(201, 1), 5);
            NetworkMessageRegistry.Dispatch(Bytes(202, 2), 5);
            NetworkMessageRegistry.Dispatch(Bytes(200, 3), 5);
            Assert.Equal(new[] { "PlainHandler 3 from 5" }, handled);

            // Initializing the scene replays the queued message after the ones already handled;
            // the skipped one never comes back.
            SceneLoader.OnSceneWasInitialized();
            Assert.Equal(new[] { "PlainHandler 3 from 5", "HeldHandler 1 from 5" }, handled);
        }
    }
}
