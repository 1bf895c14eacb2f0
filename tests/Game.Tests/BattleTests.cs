using System.Linq;
using DordaLin;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class BattleTests
    {
        [Fact]
        public void AnOfflineBattleStartsWithBotsOnBothSides()
        {
            var battle = Game.Battle("Marnivka", bots: 3);
            var soldiers = WEBrain.All.Where(b => b && b.Alive).ToList();
            Assert.Contains(soldiers, b => b.Team == 0);
            Assert.Contains(soldiers, b => b.Team == 1);
            Assert.All(soldiers, b => Assert.NotNull(b.GetComponent<WESoldierBody>()));
        }
    }
}
