/*
 * Fills one card row on the statistics screen with the localized card name, a count such as "x3",
 * and a rarity frame. Rarity 8, 4, 3, 2 and 1 map to the dragon, jade, gold, silver and copper
 * sprites, and any other value maps to black.
 */
using System.Linq;
using Managers;
using UnityEngine;

namespace DeckBuildingGame {

public class StatUICardItem : MonoBehaviour
{
    [SerializeField] private TMPro.TextMeshPro cardName;
    [SerializeField] private TMPro.TextMeshPro count;
    [SerializeField] private SpriteRenderer rarityHolder;
    [SerializeField] private Sprite raBlack;
    [SerializeField] private Sprite raCopper;
    [SerializeField] private Sprite raSilver;
    [SerializeField] private Sprite raGold;
    [SerializeField] private Sprite raJade;
    [SerializeField] private Sprite raDragon;

    public void Init(Card_ cardData, int cnt)
    {
        LanguageUtils.TextMeshChange(this.cardName, cardData.CardName);
        LanguageUtils.TextMeshChange(this.count, "x" + cnt);
        this.rarityHolder.sprite = cardData.Rarity switch
        {
            8 => raDragon,
            4 => raJade,
            3 => raGold,
            2 => raSilver,
            1 => raCopper,
            _ => raBlack
        };
        // A card tagged "古董" whose id contains "+" takes the frame of the card named by the part
        // before the first "+". For example, "abc+1" uses the rarity of "abc", and that lookup is
        // dereferenced directly, so "abc" must exist.
        if (cardData.Tag.Contains("古董") && cardData.id.Contains("+"))
        {
            this.rarityHolder.sprite = DataManager.Instance.Get<Card_>(cardData.id.Split('+')[0]).Rarity switch
            {
                8 => raDragon,
                4 => raJade,
                3 => raGold,
                2 => raSilver,
                1 => raCopper,
                _ => raBlack
            };
        }
    }
}
}
