/*
 * Keeps a persistent list of inactive GameObjects, matched by name, so prefabs and effects can be
 * reused instead of instantiated each time. CreatePool fills the list from the inspector prefab
 * and count arrays plus every prefab under Resources/Effects, unless GameManager's preload setting
 * is apply_no. GetObject takes the first pooled object with the requested name, or instantiates
 * one from Resources when none is left. ReleaseObject deactivates an object and adds it back to
 * the list after an optional delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using System.Collections.Concurrent;
using Cysharp.Threading.Tasks;

namespace DeckBuildingGame
{
    using UnityEngine;
    using System.Collections.Generic;
    public class ObjectPoolManager : MonoBehaviour
    {
        public static ObjectPoolManager Instance { get; private set; }
        
        /// <summary>
        /// Parallel arrays: PrefabAmount[i] copies of PrefabList[i] are preloaded.
        /// </summary>
        public GameObject[] PrefabList;
        public int[] PrefabAmount;

        public List<GameObject> Pool;
        private void Awake()
        {
            if(Instance != null && Instance != this)
            {
                Destroy(this.gameObject);
            }
            else
            {
                Instance = this;
                DontDestroyOnLoad(this.gameObject);
                Pool = new List<GameObject>();
            }
        }

        public void CreatePool()
        {
            Pool = new List<GameObject>();
            
            // With preloading off the pool stays empty, and ReleaseObject destroys objects instead
            // of returning them.
            if (GameManager.Instance.PreloadTrigger == GameManager.ApplySetting.apply_no) return;
            for (int i = 0; i < PrefabAmount.Length; i++)
            {
                // Counts beyond the prefab list are ignored; for example, four counts and three
                // prefabs preload three kinds.
                if (i >= PrefabList.Length) break;
                for (int j = 0; j < PrefabAmount[i]; j++)
                {
                    GameObject obj = Instantiate(PrefabList[i]);
                    obj.SetActive(false);
                    obj.name = PrefabList[i].name;
                    Pool.Add(obj);
                }
            }

            foreach (var effectPart in Resources.LoadAll<GameObject>("Effects"))
            {
                GameObject obj = Instantiate(effectPart);
                obj.SetActive(false);
                obj.name = effectPart.name;
                Pool.Add(obj);
            }
        }
        
        public GameObject GetObject(string path, string name)
        {
            // Matches on the name that CreatePool and this method give each copy, and skips
            // entries whose objects were destroyed.
            GameObject obj = Pool.FirstOrDefault(p => p != null && p.name == name);
            if (obj != null)
            {
                Pool.Remove(obj); 
            }
            else
            {
                var temp = Resources.Load<GameObject>(path + "/" + name);
                if (temp == null)
                {
                    // Only the Effects path gets a second lookup through ResHelper; any other
                    // missing prefab returns null.
                    if (path == "Effects")
                    {
                        temp = ResHelper.GetAsset<GameObject>(path + "/" + name);
                    }
                    else 
                    { 
                        return null; 
                    }
                }
                obj = Instantiate(temp);
                obj.name = name;
            }
            obj.SetActive(true);
            return obj;
        }

        public async void ReleaseObject(GameObject obj, float delay = 0f)
        {
            if (GameManager.Instance.PreloadTrigger == GameManager.ApplySetting.apply_no)
            {
                Destroy(obj, delay);
                return;
            }

            // After the wait, the null check skips objects destroyed during the delay. Released
            // objects are unparented, so destroying their former parent no longer takes them with
            // it.
            if (delay > 0)
                await TaskHelper.Wait(delay);

            if (obj != null)
            {
                obj.SetActive(false);
                obj.transform.parent = null;
                Pool.Add(obj);
            }

        }
    }
}
