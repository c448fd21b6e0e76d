/*
 * Serializable snapshot of the profile progress held by GameManager. The constructor reads the
 * unlock step, the per-hero ascension, tutorial, level, exp and tower arrays, the mod
 * dictionaries, kill counts and PlayHistory from GameManager.Instance, and Import writes them
 * back. On import, each per-hero array is resized to GameManager.Instance.HeroNum through
 * CheckAndNew, and a null dictionary or history is replaced with an empty one. UpdateToZeroOne and
 * UpdateToNow rewrite version, canTower and killCount in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeckBuildingGame;
using UnityEngine;

namespace DeckBuildingGame
{
    [Serializable]
    public class ProfileData
    {
        /// <summary>
        /// Every read and write below goes through GameManager.Instance, so that singleton must
        /// exist before construction or Import.
        /// </summary>
        public GameManager GameManager => GameManager.Instance;
        public int UnlockStep;
        public int ProfileIdx;
        public int[]  TutorialSteps;
        public int[] AscensionSteps;
        public int[] AscensionLevels;
        public Dictionary<string, int> ModAscensionSteps;
        public Dictionary<string, int> ModAscensionLevel;
        public Dictionary<string, int> ModExps;
        public Dictionary<string, int> ModLevels;
        public int[] Levels;
        public int[] Exps;
        public int[] canTower;
        public string version;
        public Dictionary<string,int> killCount;
        public PlayHistory playHistory;

        public ProfileData()
        {
            UnlockStep = GameManager.UnlockStep;
            ProfileIdx = GameManager.ProfileIdx;
            AscensionSteps = GameManager.AscensionSteps;
            AscensionLevels = GameManager.AscensionLevels;
            TutorialSteps = GameManager.TutorialSteps;
            Levels = GameManager.GetLevels();
            Exps = GameManager.GetExps();
            canTower= GameManager.GetCanTowers();
            playHistory = GameManager.PlayHistory; 
            ModAscensionSteps  = GameManager.ModAscensionSteps;
            ModAscensionLevel = GameManager.ModAscensionLevel;
            ModExps = GameManager.ModExps;
            ModLevels = GameManager.ModLevels;
            // A fresh snapshot is stamped "0.2", the same value UpdateToNow writes.
            version = "0.2";
            killCount = GameManager.GetKillCounts();
        }

       public void Import()
       {
           GameManager.UnlockStep = UnlockStep;
           Debug.Log(UnlockStep);
           GameManager.ProfileIdx = ProfileIdx;
           Debug.Log(ProfileIdx);
           // Per-hero arrays pass through CheckAndNew so that a save made with a different hero
           // count still fits. Levels are padded with 1 and every other array with 0.
           GameManager.TutorialSteps = CheckAndNew(TutorialSteps, 0);
           GameManager.AscensionSteps = CheckAndNew(AscensionSteps, 0);
           GameManager.AscensionLevels = CheckAndNew(AscensionLevels, 0);
           GameManager.SetLevels(CheckAndNew(Levels, 1));
           GameManager.SetExps(CheckAndNew(Exps, 0));
           GameManager.SetCanTowers(CheckAndNew(canTower, 0));
           // killCount is handed over exactly as stored, null included.
           GameManager.SetKillCounts(killCount);
           GameManager.PlayHistory = playHistory;
           // A missing history becomes a new PlayHistory. An existing one has its arrays and
           // seen-lists repaired by ValidateData.
           if (GameManager.PlayHistory == null)
           {
               GameManager.PlayHistory = new PlayHistory();
           }
           else
           {
                GameManager.PlayHistory?.ValidateData();
           }

           // Each mod dictionary falls back to an empty dictionary when the save does not contain
           // it.
           GameManager.ModAscensionSteps = ModAscensionSteps;
           if (GameManager.ModAscensionSteps == null)
           {
               GameManager.ModAscensionSteps = new Dictionary<string, int>();
           }
           GameManager.ModAscensionLevel = ModAscensionLevel;
           if (GameManager.ModAscensionLevel == null)
           {
               GameManager.ModAscensionLevel = new Dictionary<string, int>();
           }
           GameManager.ModExps = ModExps;
           if (GameManager.ModExps == null)
           {
               GameManager.ModExps = new Dictionary<string, int>();
           }
           GameManager.ModLevels = ModLevels;
           if (GameManager.ModLevels == null)
           {
               GameManager.ModLevels = new Dictionary<string, int>();
           }
       }

       /// <summary>
       /// Returns dataList itself when its length equals HeroNum. Otherwise it builds a new array
       /// of HeroNum entries, copies the leading entries and fills the rest with defaultVal.
       /// Example with HeroNum 3 and default 1: [4, 2] gives [4, 2, 1], [1, 2, 3, 4, 5] gives [1,
       /// 2, 3], and null gives [1, 1, 1].
       /// </summary>
       public int[] CheckAndNew(int[]  dataList, int defaultVal)
       {
           if (dataList != null)
           {
              var num = dataList.Length;
              Debug.Log(num.ToString()+", "+ GameManager.Instance.HeroNum.ToString());
              foreach (var i in dataList)
              {
                  Debug.Log("data is: "+i.ToString());
              }
           }

           if (dataList != null &&dataList.Length == GameManager.Instance.HeroNum)
           {
               return dataList;
           }

           int  old = 0;
           // Staging buffer that holds the old entries before they are copied into the
           // HeroNum-sized result.
           var newList = new  int[100];
           if (dataList != null)
           {
               old = dataList.Length;
               for (var i = 0; i < old; i++)
                   newList[i] = dataList[i];
           }

           dataList = new int[GameManager.Instance.HeroNum];
           for (int i = 0; i < dataList.Length; i++)
           {
               if (i < old)
               {
                   dataList[i] = newList[i];
               }
               else
               {
                   dataList[i] = defaultVal;
               }
           }

           return dataList;
       }

       /// <summary>
       /// Marks the profile as "0.1", sets every canTower entry to -1 and adds a killCount entry of
       /// -1 for each Codex_ id from DataManager. Dictionary.Add throws if two codex entries share
       /// an id.
       /// </summary>
       public void UpdateToZeroOne()
       {
           version = "0.1";
           canTower = new int[GameManager.Instance.HeroNum];
           for (var i = 0; i < canTower.Length; i++)
           {
              canTower[i] = -1;
           }

           killCount = new Dictionary<string, int>();
           foreach (var codex in DataManager.Instance.GetAll<Codex_>().ToList())
           {
               killCount.Add(codex.id, -1);
           }
       }
       
       /// <summary>
       /// Marks the profile as "0.2" and sets every canTower entry to 0, creating an array of
       /// HeroNum entries if none exists. Any -1 markers written by UpdateToZeroOne are
       /// overwritten.
       /// </summary>
       public void UpdateToNow()
       {
           version = "0.2";
           if (canTower == null)
           {
               canTower = new int[GameManager.Instance.HeroNum];
           }

           for (var i = 0; i < canTower.Length; i++)
           {
               canTower[i] = 0;
           }
       }
    }
}
