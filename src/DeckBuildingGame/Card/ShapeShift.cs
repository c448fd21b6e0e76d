/*
 * Turns the enemy that played this card into the unit whose Id is in Config.Data, and refuses to
 * transform the player. It swaps in the new config, swaps collider boxes when a
 * "bianshenhou_lvkuang" box exists, resets skill and turn state, rebuilds the skills, toggles the
 * view prefix and resizes the name plate. It then reloads armour and intent and replaces buffs.
 * Battle end is checked after the buff changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace DeckBuildingGame
{
    // 255,变身术

    public class ShapeShift : Card
    {
        public override async Task AreaHit(Unit source, Unit target)
        {
            if (string.IsNullOrEmpty(Config.Data))
                Debug.Log("no target to shapeshift");

            // Only non-player sources go on, and the cast below treats the source as an Enemy.
            if (source == Battle.Instance.Player)
            {
                Debug.Log("暂时不支持主角变身");
                return;
            }
            
            var enemySource = source as Enemy;
            enemySource.Id = Config.Data;
            enemySource.Config = DataManager.Instance.Get<Unit_>(enemySource.Id);
            
            // 进行处理
            if (enemySource.UnitView.transform.Find("Avatar").Find("Spine").Find("bianshenhou_lvkuang") != null)
            {
                // The sizes and centres are swapped rather than copied, so a second shift swaps
                // them back; the frame then follows the new bounds with 0.2 of padding per axis.
                var oriBox = enemySource.UnitView.transform.Find("Avatar").Find("Spine").GetComponent<BoxCollider>();
                var boxCollider = enemySource.UnitView.transform.Find("Avatar").Find("Spine").Find("bianshenhou_lvkuang")
                    .GetComponent<BoxCollider>();
                var tempSize = oriBox.size;
                var tempCenter = oriBox.center;
                oriBox.size = boxCollider.size;
                oriBox.center = boxCollider.center;
                boxCollider.size = tempSize;
                boxCollider.center = tempCenter;

                var bound = oriBox.bounds;
                var frame = enemySource.UnitView.transform.Find("Frame").GetComponent<SpriteRenderer>();
                frame.size = new Vector2(bound.size.x + 0.2f, bound.size.y + 0.2f);
                frame.transform.position = bound.center;
            }
            
            // 以下代码原为UnitView.ReplaceSprite
            enemySource.LastSkill = -1;
            enemySource.CurSkill = null;
            enemySource.CurSkillNum = -1;
            
            // 合并泉水的复制
            enemySource.GeneralSummonTurn = -1;
            enemySource.GeneralIsAngered = false;
            enemySource.StoneLionIsPassed = false;
            enemySource.StoneLionIsSummoned = false;

            // Ids containing either listed name keep their turn counters; the others restart at
            // skill 0 from the next battle turn, so a TurnCnt of 4 gives InitialTurn 5.
            if (!(enemySource.Id.Contains("鳖丞相") || enemySource.Id.Contains("碗妖")))
            {
                // 碗妖不应该重置行动回合
                enemySource.InitialSkill = 0;
                enemySource.InitialTurn = Battle.Instance.TurnCnt + 1;
                enemySource.TurnCnt = 0;
            }

            enemySource.SkillList = enemySource.Config.Skill.Where(s => !string.IsNullOrEmpty(s)).ToList();

            // With the "随机起点" pattern, the starting skill is drawn by Utils.随机数 between 0 and the
            // skill count.
            if (enemySource.Config.SkillPattern == "随机起点")
                enemySource.InitialSkill = Utils.随机数(0, enemySource.SkillList.Count);
            // 下标从0开始.Idle返回-1也能起效

            var rand = new List<float>();
            // Each skill gets an equal weight of 1, so three skills give the weights 1, 1, 1.
            for (var i = 0; i < enemySource.SkillList.Count; i++)
                rand.Add(1);
            enemySource.SkillRandom = new PseudoRandomHelper(rand);
            
            // The prefix toggles, so shifting twice restores it: "x" becomes "xbianshenhou_" and
            // then "x" again.
            if (enemySource.UnitView.ShapeShiftPrefix.Contains("bianshenhou_"))
                enemySource.UnitView.ShapeShiftPrefix = enemySource.UnitView.ShapeShiftPrefix.Replace("bianshenhou_", "");
            else enemySource.UnitView.ShapeShiftPrefix = enemySource.UnitView.ShapeShiftPrefix + "bianshenhou_";

            // The intent marker moves to the new body's "Top" point, offset 0.03 on z, and its
            // move-in animation is rebased there.
            enemySource.UnitView.transform.Find("Intent").position =
                enemySource.UnitView.GetPoint("Top") + new Vector3(0, 0, -0.03f);
            enemySource.UnitView.transform.Find("Intent").GetComponent<Anim_MoveIn>()
                .ResetOldPos();
            
            // 重播名字的intent动画
            enemySource.UnitView.transform.Find("Name").gameObject.SetActive(true);
            // The name is shown for a moment at the intent position so that its text bounds can be
            // measured.
            enemySource.UnitView.transform.Find("Name").localPosition =
                enemySource.UnitView.transform.Find("Intent").localPosition;
            enemySource.UnitView.transform.Find("Name").GetComponent<Anim_MoveIn>().ResetOldPos();
            
            enemySource.UnitView.transform.Find("Name").GetComponent<TMPro.TextMeshPro>().ForceMeshUpdate();
            var originalNameBound =
                enemySource.UnitView.transform.Find("Name").GetComponent<TMPro.TextMeshPro>().textBounds.size;
            
            enemySource.UnitView.transform.Find("Name").GetComponent<TMPro.TextMeshPro>().text = enemySource.Config.Name;
            enemySource.UnitView.transform.Find("Name").GetComponent<TMPro.TextMeshPro>().ForceMeshUpdate();
            var newNameBound = enemySource.UnitView.transform.Find("Name").GetComponent<TMPro.TextMeshPro>().textBounds.size;
            var scale = enemySource.UnitView.transform.Find("Name").Find("Bgd").localScale;
            // The background is scaled by the ratio of new to old text width, so widths 2 and then
            // 3 multiply scale.x by 1.5.
            scale.x *= newNameBound.x / originalNameBound.x;
            enemySource.UnitView.transform.Find("Name").Find("Bgd").localScale = scale;
            
            enemySource.UnitView.transform.Find("Name").gameObject.SetActive(false);
            
            // Waits for any running card animation before switching the view to Idle.
            if (Anim != null) await Anim;
            enemySource.UnitView.SetAnim("Idle");
            
            // 并重加载数据,不应该重加载当前血量,这与btk不同
            enemySource.CurArmor = enemySource.Config.Armor;
            // Only armour is reloaded from the new config, and CurHp and MaxHp keep their current
            // values.
            await enemySource.UnitView.UpdateHp();
            
            enemySource.RefreshCurSkill();
            enemySource.RefreshIntent(true);
            
            // 移除不能变身的buff
            for (var i = 0; i < enemySource.Buffs.Count; i++)
            {
                // The index steps back after each removal so that, if the list shrinks, the buff
                // that moves into slot i is not skipped.
                var buff = enemySource.Buffs[i];
                if (!buff.Config.ClearAfterShapeShift) continue;
                
                await enemySource.RemoveBuff(buff);
                i -= 1;
            }
            
            if (Battle.Instance.PlayerState == BattleState.End) return; // buff可能会终止战斗
            
            // 加buff
            if (enemySource.Config.Buff != null)
                foreach (var b in enemySource.Config.Buff)
                {
                    // Each config buff entry is split into a name and a stack count before it is
                    // added.
                    var buffName = StringHelper.GetBuffName(b);
                    var cnt = StringHelper.GetBuffCnt(b);
                    await enemySource.AddBuff(buffName, cnt);
                    Debug.Log($"the buff added would be {cnt} stack(s) of {buffName} on {enemySource.Id}");
                }
            
            // 碗妖
            if (enemySource.Id == "碗妖变成的碗" && Battle.Instance.Enemies.Count > 1)
                foreach (var bowl in Battle.Instance.Enemies)
                    if (bowl.Id == "碗妖的碗")
                    {
                        // Each enemy whose Id is "碗妖的碗" shows its HP bar and takes the shifted
                        // unit's MaxHp and CurHp.
                        bowl.UnitView.transform.Find("HpBase").gameObject.SetActive(true);
                        
                        bowl.MaxHp = enemySource.MaxHp;
                        bowl.CurHp = enemySource.CurHp;
                        await bowl.UnitView.UpdateHp();
                        
                        // Buffs are cleared from the end with a bounds check, since a removal may
                        // change the count, and then each buff of the shifted unit is copied with
                        // the same stack.
                        for (var i = bowl.Buffs.Count - 1; i >= 0; i--)
                            if (i < bowl.Buffs.Count)
                                await bowl.RemoveBuff(bowl.Buffs[i]);

                        foreach (var buff in enemySource.Buffs)
                            await bowl.AddBuff(buff.Id, buff.Stack, 0, true);
                    }

            if (Battle.Instance.PlayerState == BattleState.End) return; // buff可能会终止战斗

            AddSpawned(source);
        }
    }
}
