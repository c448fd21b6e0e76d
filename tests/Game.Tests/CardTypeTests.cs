using System;
using DeckBuildingGame;
using Xunit;

namespace Game.Tests
{
    public class CardTypeTests
    {
        [Fact]
        public void ACardTypeNamesTheGameClassThatPlaysIt()
        {
            string className = TypeHelper.CardName("召唤");
            Type type = typeof(Card).Assembly.GetType("DeckBuildingGame." + className);
            Assert.Equal("Summon", className);
            Assert.NotNull(type);
            Assert.True(typeof(Card).IsAssignableFrom(type));
        }
    }
}
