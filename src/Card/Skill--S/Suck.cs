/*
 * Card subclass with no overrides; it behaves exactly like Card.
 */
namespace DeckBuildingGame
{
    public class Suck : Card
    {
        
    }
}
