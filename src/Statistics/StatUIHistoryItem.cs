/*
 * Fills one row of the run history list from a RunRecord. It shows the time in the current
 * culture's format, a localized game-type label, the hero icon and name, the ascension text, the
 * result and the score. Each of the four known GameType values maps to a text id, and any other
 * value throws InvalidOperationException. At most one hero icon is shown: the one whose index
 * equals GameManager.HeroIdxById for the record's heroColor.
 */
using System;
using System.Globalization;
using DeckBuildingGame;
using Managers;
using UnityEngine;

namespace DeckBuildingGame {

public class StatUIHistoryItem : MonoBehaviour
{
    [SerializeField] private TMPro.TextMeshPro date;
    [SerializeField] private TMPro.TextMeshPro gameType;
    [SerializeField] private TMPro.TextMeshPro heroName;
    [SerializeField] private TMPro.TextMeshPro ascension;
    [SerializeField] private TMPro.TextMeshPro result;
    [SerializeField] private TMPro.TextMeshPro score;
    [SerializeField] private GameObject[] heroIcons;

    public void Init(RunRecord runRec)
    {
        LanguageUtils.TextMeshChange(this.date, runRec.Time.ToString(CultureInfo.CurrentCulture));
        LanguageUtils.TextMeshChange(this.gameType, runRec.gameType switch
        {
            GameType.OnlinePvP => DataManager.GetTextForCurLangById("猎妖大会"),
            GameType.DailyChallenge => DataManager.GetTextForCurLangById("每日挑战"),
            GameType.Custom => DataManager.GetTextForCurLangById("自定义"),
            GameType.Standard => DataManager.GetTextForCurLangById("标准游戏"),
            _ => throw new InvalidOperationException()
        });
        for (var i = 0; i < heroIcons.Length; i++)
        {
            heroIcons[i].SetActive(i == GameManager.Instance.HeroIdxById(runRec.heroColor));
        }

        var hero = DataManager.Instance.Get<Hero_>(runRec.heroColor);
        // If no Hero_ entry matches heroColor, the raw heroColor string is shown as the name.
        LanguageUtils.TextMeshChange(this.heroName, hero == null ? runRec.heroColor : hero.Name);
        LanguageUtils.TextMeshChange(this.ascension, DataManager.GetTextForCurLangById("妖气") + runRec.ascension);
        // A result equal to RunResult.Victory or to 0 shows the victory text; any other value
        // shows the defeat text.
        LanguageUtils.TextMeshChange(this.result,
            runRec.result == RunResult.Victory || runRec.result == 0 ? DataManager.GetTextForCurLangById("胜利") : DataManager.GetTextForCurLangById("失败"));
        LanguageUtils.TextMeshChange(this.score, runRec.score.ToString());
    }
}
}
