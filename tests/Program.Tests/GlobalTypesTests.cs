/*
 * Tests RandomState, which keeps a separate random stream for each RngId, all derived from one
 * seed. Draw is the only way the tests read a stream: it pulls count values, each from 0 up to
 * 1000000, and the tests compare such lists. Together the tests show that streams repeat for the
 * same seed, that streams stay apart from each other and from the engine's global Random, that
 * they can be reset, and that they move on per map node however much was drawn before.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class GlobalTypesTests
    {
        private static List<int> Draw(RandomState state, RngId rngId, int count)
        {
            var draws = new List<int>();
            for (int i = 0; i < count; i++)
            {
                // GetRng is fetched again for every draw, so each value comes from wherever the
                // state's stream stands after the previous one.
                draws.Add(state.GetRng(rngId).Range(0, 1000000));
            }
            return draws;
        }

        [Fact]
        public void RandomStreamsRepeatForTheSameSeedAndDoNotDisturbEachOther()
        {
            var a = new RandomState(1234);
            var b = new RandomState(1234);

            // Draws on one stream leave every other stream as it was.
            Draw(a, RngId.Battle, 5);
            // b has drawn nothing from Battle, yet its Rewards draws must equal a's, which shows
            // that the five Battle draws on a left a's Rewards stream where it was.
            Assert.Equal(Draw(b, RngId.Rewards, 5), Draw(a, RngId.Rewards, 5));

            // Different streams, and different seeds, give different numbers.
            Assert.NotEqual(Draw(new RandomState(1234), RngId.Battle, 5), Draw(new RandomState(1234), RngId.Spawning, 5));
            Assert.NotEqual(Draw(new RandomState(1234), RngId.Battle, 5), Draw(new RandomState(99), RngId.Battle, 5));

            // The engine's own generator is left alone.
            Random.InitState(7);
            // The global generator is seeded with 7 and one value is taken as the reference; after
            // it is reseeded with 7 and a RandomState draws, the next global value must still
            // match, so RandomState neither reseeds nor consumes Random.
            int expected = Random.Range(0, 1000000);
            Random.InitState(7);
            Draw(new RandomState(5), RngId.Battle, 3);
            Assert.Equal(expected, Random.Range(0, 1000000));
        }

        [Fact]
        public void ResettingAStreamRepeatsItAndEachMapNodeHasItsOwnNumbers()
        {
            var state = new RandomState(42);
            // Resetting with the same second argument, 3, twice gives the same four draws, while 4
            // gives different ones, so that argument picks which sequence the stream restarts on.
            state.ResetRng(RngId.Rewards, 3);
            List<int> first = Draw(state, RngId.Rewards, 4);
            state.ResetRng(RngId.Rewards, 3);
            Assert.Equal(first, Draw(state, RngId.Rewards, 4));
            state.ResetRng(RngId.Rewards, 4);
            Assert.NotEqual(first, Draw(state, RngId.Rewards, 4));

            // What a node draws does not depend on how much was drawn at the nodes before it.
            var busy = new RandomState(42);
            var idle = new RandomState(42);
            Draw(busy, RngId.Battle, 10);
            // busy drew 10 Battle values before advancing and idle drew none; equal draws
            // afterwards show the new node's numbers do not depend on earlier use, and the last
            // assertion shows they differ from the first node's.
            busy.AdvanceToNextNode();
            idle.AdvanceToNextNode();
            List<int> nextNode = Draw(busy, RngId.Battle, 4);
            Assert.Equal(nextNode, Draw(idle, RngId.Battle, 4));
            Assert.NotEqual(Draw(new RandomState(42), RngId.Battle, 4), nextNode);
        }
    }
}
