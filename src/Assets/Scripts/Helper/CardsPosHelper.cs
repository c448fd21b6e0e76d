/*
 * Computes world positions for laying out cnt cards around the screen centre, using Camera.main.
 * More than five cards go on a circle in random slot order, and five or fewer sit in a centred
 * horizontal row. In both layouts the i-th returned position has z = 10 - i, and a cnt of 0
 * returns an empty list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeckBuildingGame
{
    public static class CardsPosHelper
    {
        public static List<Vector3> GetRandomPos(int cnt)
        {
            if (cnt > 5)
            {
                float percent = 0.15f;
                List<int> ids = new List<int>();
                List<Vector3> pos = new List<Vector3>();
                for (int i = 0; i < cnt; i++)
                {
                    ids.Add(i);
                }
                for (int i = 0; i < cnt; i++)
                {
                    // Each pass takes a random unused slot index and removes it. The slots
                    // therefore form a random permutation of 0 to cnt-1, and no two cards share
                    // one.
                    int id = ids[Random.Range(0, ids.Count)];
                    ids.Remove(id);
                    // Slots are spaced evenly around a circle centred on the screen, with a radius
                    // of 15% of the screen height in pixels. With 8 cards, slot 2 sits at 90
                    // degrees, straight above the centre.
                    float angle = 2 * Mathf.PI * id / cnt;
                    Vector3 p = Camera.main.ScreenToWorldPoint(new Vector3(
                                    Screen.width / 2 + Screen.height * percent * Mathf.Cos(angle),
                                    Screen.height / 2 + Screen.height * percent * Mathf.Sin(angle),
                                    0));
                    if (cnt == 1)
                    {
                        p = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f));
                    }
                    p.z = 10 - i;
                    pos.Add(p);
                }
                return pos;
            }

            float cardWidthInViewPort = 3f;
            List<Vector3> viewPortPos = new List<Vector3>();
            for (int i = 0; i < cnt; i++)
            {
                // Cards are 3 world units apart and centred on the viewport centre. For 3 cards
                // the x offsets are -3, 0 and 3.
                Vector3 p = Camera.main.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, 0)) + new Vector3(-(cnt - 1) * cardWidthInViewPort / 2 + i * cardWidthInViewPort, 0, 0);
                p.z = 10 - i;
                viewPortPos.Add(p);
            }
            return viewPortPos;
        }
    }
}
