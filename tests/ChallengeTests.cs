/*
 * Checks that a tracked-item challenge objective counts wood in nearby storage along with the
 * backpack, that the count stops at the objective's maximum, that other objectives are left alone,
 * and that the EnableForQuests setting turns the nearby count off.
 */
using Challenges;
using Xunit;

namespace ProxiStack.Tests
{
    public class ChallengeTests
    {
        /// <summary>
        /// Puts the carried wood in backpack slot 0 and, only when nearby is positive, places a
        /// chest at offset (4, 0, 4). It then builds an objective for wood with a maximum of 8 and
        /// recounts it once.
        /// </summary>
        private static ChallengeBaseTrackedItemObjective Gather(Game game, int carried, int nearby)
        {
            game.Player.bag.SetSlot(0, Game.Wood(carried));
            if (nearby > 0)
                game.Chest(4, 0, 4, Game.Wood(nearby));
            ChallengeBaseTrackedItemObjective objective = new ChallengeBaseTrackedItemObjective { expectedItem = Host.Wood.Clone(), MaxCount = 8 };
            objective.ItemsChanged();
            return objective;
        }

        [Fact]
        public void TrackedItemCountIncludesNearbyStorageUpToTheMax()
        {
            // 3 carried plus 10 in the chest makes 13, which is capped at the maximum of 8.
            Assert.Equal(8, Gather(new Game(), 3, 10).Current);
        }

        [Fact]
        public void BelowTheMaxOtherObjectivesAndSwitchOff()
        {
            // Below the cap the sum is kept as it is: 3 + 2 = 5, and 3 with no chest stays 3.
            Assert.Equal(5, Gather(new Game(), 3, 2).Current);
            Assert.Equal(3, Gather(new Game(), 3, 0).Current);

            Game game = new Game();
            game.Chest(1, 0, 1, Game.Wood(10));
            BaseChallengeObjective other = new BaseChallengeObjective { Current = 2, MaxCount = 8 };
            other.HandleUpdatingCurrent();
            Assert.Equal(2, other.Current);

            Assert.Equal(3, Gather(new Game("<EnableForQuests>false</EnableForQuests>"), 3, 10).Current);
        }
    }
}
