/*
 * Declares a card type that adds nothing to Card, so all of its behaviour comes from the base
 * class.
 */
using UnityEngine;

namespace DeckBuildingGame
{
    public class PowerStrike :  Card
    {
    }
}
