/*
 * This test checks that a game notice is held for 90 frames after a level starts and then printed
 * as one line cut to a set length. Console output is captured to see when the subtitle appears,
 * and the console is restored afterwards.
 */
using System;
using System.IO;
using Entanglement.UI;
using StressLevelZero.Utilities;
using UnityEngine;
using Xunit;

namespace Entanglement.Tests
{
    public class GameNotifyTests
    {
        [Fact]
        public void NoticesWaitNinetyFramesAfterALevelAndShowOneShortLine()
        {
            BoneworksSceneManager.LoadScene(0);
            // Initializing the scene starts the 90-frame wait that Tick counts down.
            GameNotify.OnSceneWasInitialized();
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The newline becomes a space, so the text is "first line " followed by 100 x's.
                GameNotify.Show("first\nline " + new string('x', 100));
                // After 89 ticks the notice is still held back.
                for (int i = 0; i < 89; i++) GameNotify.Tick();
                Assert.DoesNotContain("[Subtitle]", output.ToString());

                GameNotify.Tick();
                // On the 90th tick it prints cut to 87 characters ("first line " plus 76 x's) with
                // "..." added.
                Assert.Contains("[Subtitle] first line " + new string('x', 76) + "...", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
