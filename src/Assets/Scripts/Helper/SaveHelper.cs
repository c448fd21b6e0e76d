/*
 * Saves and loads two JSON files under persistentDataPath/Save: Profile.json for lasting progress
 * and Run.json for the run in progress. When saving, ProfileData and RunData are built from the
 * live game; when loading, Import pushes them back into it. All serialization uses JsonSettings.
 * Its contract resolver stores fields instead of properties and creates game objects without
 * running constructors. Its converter stores a System.Random by its internal state, so a loaded
 * run continues the same random sequence. Writes go through a temporary file, and an unreadable
 * file is copied aside with a .bad suffix and treated as missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 存档：ProfileData（角色进度）与 RunData（当前这局）以 JSON 存在 persistentDataPath/Save/ 下
    /// </summary>
    public static class SaveHelper
    {
        public static string SaveDir => Path.Combine(Application.persistentDataPath, "Save");
        public static string ProfilePath => Path.Combine(SaveDir, "Profile.json");
        public static string RunPath => Path.Combine(SaveDir, "Run.json");

        /// <summary>
        /// 游戏自己的类型只存字段（公有或 [SerializeField]），不存属性；System.Random 存其内部状态
        /// </summary>
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new RandomStateConverter() },
            Formatting = Formatting.Indented
        };

        #region Profile
        public static bool HasProfile()
        {
            return File.Exists(ProfilePath);
        }

        public static void SaveProfile()
        {
            // The profile is written from whatever state is live at the moment of the call.
            Write(ProfilePath, new ProfileData());
        }

        /// <summary>
        /// 读入角色进度（旧版本存档先升级），读不了时重新建档
        /// </summary>
        public static void LoadProfile()
        {
            // A missing file and an unreadable file both come back as null, and both lead to a
            // fresh profile.
            ProfileData data = Read<ProfileData>(ProfilePath);
            if (data == null)
            {
                GameManager.Instance.InitProfile();
                return;
            }
            // Any file not at version 0.2 is rewritten after Import. An empty version is first
            // passed through UpdateToZeroOne, and a 0.1 file through UpdateToNow.
            bool upgraded = data.version != "0.2";
            if (string.IsNullOrEmpty(data.version))
                data.UpdateToZeroOne();
            if (data.version == "0.1")
                data.UpdateToNow();
            data.Import();
            if (upgraded)
                SaveProfile();
        }

        public static void AbandonProfile()
        {
            Delete(ProfilePath);
            Delete(RunPath);
        }

        /// <summary>
        /// 保存进度（本局见过的卡、丹药、心法与击杀数），并把已解锁的图鉴条目换成真卡/真心法
        /// </summary>
        public static void RefreshCodex()
        {
            SaveProfile();
            // Without a codex in the scene or a hero color from the run, only the save happens.
            string color = RunManager.Instance != null ? RunManager.Instance.HeroColor : null;
            if (CodexManager.Instance == null || string.IsNullOrEmpty(color))
                return;
            List<string> invalidCards = StringHelper.GetInvalidCardList();
            List<string> invalidTalents = StringHelper.GetInvalidTalentList();
            // Only rows whose id begins with the hero color are used. Each Card1, Card2 and Talent
            // not on the locked lists is refreshed in the codex.
            foreach (HeroLevel_ row in DataManager.Instance.GetAll<HeroLevel_>().Where(l => l.id != null && l.id.StartsWith(color)))
            {
                foreach (string card in new[] { row.Card1, row.Card2 }.Where(c => !string.IsNullOrEmpty(c) && !invalidCards.Contains(c)))
                    CodexManager.Instance.RefreshCard(card, color);
                if (!string.IsNullOrEmpty(row.Talent) && !invalidTalents.Contains(row.Talent))
                    CodexManager.Instance.RefreshTalent(row.Talent, color);
            }
        }
        #endregion

        #region Run
        public static bool HasRun()
        {
            return File.Exists(RunPath);
        }

        /// <summary>
        /// 进入关卡 levelId 时存下这一局（读档时从这里重新进入该关卡）
        /// </summary>
        public static void SaveRun(string levelId, bool isElite, bool isInitial)
        {
            Write(RunPath, new RunData(levelId, isElite, isInitial));
            SaveProfile(); // 本局已计入的局数、击杀数随这一局一起存下
        }

        public static RunData GetRunData()
        {
            return Read<RunData>(RunPath);
        }

        /// <summary>
        /// Run 场景载入后读档：恢复数据、重建角色与界面，再进入存档时的关卡
        /// </summary>
        public static async Task LoadRun()
        {
            try
            {
                RunData data = GetRunData();
                if (data == null)
                {
                    Debug.LogError("没有可读的Run存档");
                    return;
                }
                data.Import();
                RunManager runManager = RunManager.Instance;
                if (runManager.PillRandom == null) // 旧存档没有丹药掉落的随机器：按开局时的设定重建
                {
                    float pillProb = Utils.ParseFloat(GameManager.GetSystemData("丹药掉落率"));
                    // The weights are p and 1 − p; for example, 0.3 gives [0.3, 0.7].
                    runManager.PillRandom = new PseudoRandomHelper(new List<float> { pillProb, 1 - pillProb });
                }
                // Filled from system data only when the save left it null.
                runManager.PillRarities ??= JsonHelper.FromJson<float>(GameManager.GetSystemData("丹药等级概率"));
                // Hero and interface are rebuilt and awaited before the saved level is entered.
                await runManager.RunReload(data.CurHp, data.MaxHp, data.Cost);
                runManager.LoadLevel(data.CurLvlId, data.IsElite, data.IsInitial);
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown, so the caller still sees the failure.
                Debug.LogError("读档失败: " + e);
                throw;
            }
        }

        public static void AbandonRun()
        {
            Delete(RunPath);
        }
        #endregion

        #region 文件
        private static void Write(string path, object data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The data is written to a .tmp file and then moved over the target. An interrupted
            // write therefore leaves the previous file in place.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(data, JsonSettings));
            File.Move(tmp, path, true);
        }

        private static T Read<T>(string path) where T : class
        {
            if (!File.Exists(path))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), JsonSettings);
            }
            catch (Exception e)
            {
                Debug.LogError("存档损坏: " + path + "\n" + e);
                // The damaged file is copied to .bad and left where it is, and the caller gets
                // null.
                File.Copy(path, path + ".bad", true);
                return null;
            }
        }

        private static void Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        #endregion

        #region 序列化
        private static bool IsGameOrEngineType(Type t)
        {
            // Types from the game's own assembly or the UnityEngine core assembly get field-based
            // handling. Any other type falls back to Json.NET's defaults.
            return t.Assembly == typeof(SaveHelper).Assembly || t.Assembly == typeof(UnityEngine.Object).Assembly;
        }

        /// <summary>
        /// 游戏类型：公有或 [SerializeField] 字段（含 readonly）；引擎类型（如 Random.State）：全部字段；
        /// 都不存 UnityEngine.Object 引用与委托。游戏类型读档时不跑构造函数（RunData/ProfileData 的构造函数是“从游戏取数据”）
        /// </summary>
        private class FieldsContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                if (!IsGameOrEngineType(objectType))
                    return base.GetSerializableMembers(objectType);
                bool game = objectType.Assembly == typeof(SaveHelper).Assembly;
                var members = new List<MemberInfo>();
                // The loop walks from the type up through its base classes. Because derived
                // classes are visited first, the name check lets a derived field win over a base
                // field of the same name.
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Game types need a public or [SerializeField] field; engine types take
                        // every field. Both drop [NonSerialized] and [JsonIgnore] fields,
                        // UnityEngine.Object references and delegates.
                        if ((!game || f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && (f.Attributes & FieldAttributes.NotSerialized) == 0
                            && !f.IsDefined(typeof(JsonIgnoreAttribute), true)
                            && !typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) && !typeof(Delegate).IsAssignableFrom(f.FieldType)
                            && members.All(m => m.Name != f.Name))
                            members.Add(f);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (member is FieldInfo field && IsGameOrEngineType(field.DeclaringType))
                {
                    // A reflection value provider plus forced Readable and Writable lets private
                    // and readonly fields be both read and written.
                    property.ValueProvider = new ReflectionValueProvider(field);
                    property.Readable = true;
                    property.Writable = true;
                    property.Ignored = false;
                }
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (objectType.Assembly == typeof(SaveHelper).Assembly && !objectType.IsValueType && !objectType.IsAbstract)
                {
                    // GetUninitializedObject runs no constructor or field initializer, so a field
                    // absent from the JSON stays at its type's default.
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                    contract.DefaultCreatorNonPublic = false;
                }
                return contract;
            }
        }

        /// <summary>
        /// System.Random：存其内部实现的全部字段，读回后继续产生同样的数列
        /// </summary>
        private class RandomStateConverter : JsonConverter<System.Random>
        {
            private const BindingFlags AllFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            /// <summary>
            /// The converter relies on System.Random's private field named _impl, found by
            /// reflection.
            /// </summary>
            private static readonly FieldInfo ImplField = typeof(System.Random).GetField("_impl", AllFields);

            public override void WriteJson(JsonWriter writer, System.Random value, JsonSerializer serializer)
            {
                object impl = ImplField.GetValue(value);
                // The value is written as an object holding the impl type name and a nested state
                // object with the impl's fields.
                new JObject { ["impl"] = impl.GetType().Name, ["state"] = ToToken(impl) }.WriteTo(writer);
            }

            public override System.Random ReadJson(JsonReader reader, Type objectType, System.Random existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                JObject json = JObject.Load(reader);
                string implName = (string)json["impl"];
                // A seeded Random is created when the saved name contains Seed, and an unseeded
                // one otherwise, so the fresh impl should have the same type. If it does not, the
                // load fails with an exception; otherwise the saved state overwrites the fresh
                // one.
                var random = implName != null && implName.Contains("Seed") ? new System.Random(0) : new System.Random();
                object impl = ImplField.GetValue(random);
                if (impl.GetType().Name != implName)
                    throw new JsonSerializationException("System.Random 的内部实现不符: " + implName);
                Fill(impl, (JObject)json["state"]);
                return random;
            }

            private static IEnumerable<FieldInfo> Fields(Type type)
            {
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(AllFields | BindingFlags.DeclaredOnly))
                        yield return f;
            }

            private static JToken ToToken(object value)
            {
                if (value == null)
                    return JValue.CreateNull();
                Type type = value.GetType();
                // Primitives are written as invariant-culture strings and parsed back with
                // ChangeType, so the text does not depend on the machine's locale.
                if (type.IsPrimitive)
                    return new JValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                if (value is Array array)
                    return new JArray(array.Cast<object>().Select(ToToken));
                var json = new JObject();
                // Fields typed as System.Random are not written. Fill only sets names it finds, so
                // such fields keep what the freshly built Random gave them.
                foreach (FieldInfo f in Fields(type).Where(f => !typeof(System.Random).IsAssignableFrom(f.FieldType)))
                    json[f.Name] = ToToken(f.GetValue(value));
                return json;
            }

            private static object FromToken(JToken token, Type type)
            {
                if (token == null || token.Type == JTokenType.Null)
                    return null;
                if (type.IsPrimitive)
                    return Convert.ChangeType((string)token, type, CultureInfo.InvariantCulture);
                if (type.IsArray)
                {
                    var items = (JArray)token;
                    Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                    for (int i = 0; i < items.Count; i++)
                        array.SetValue(FromToken(items[i], type.GetElementType()), i);
                    return array;
                }
                // Structs start as a default instance, and classes are created without a
                // constructor. Fill then sets the saved fields.
                object obj = type.IsValueType ? Activator.CreateInstance(type) : RuntimeHelpers.GetUninitializedObject(type);
                Fill(obj, (JObject)token);
                return obj;
            }

            private static void Fill(object target, JObject state)
            {
                // Only fields present in the JSON are set; the others keep their current values.
                foreach (FieldInfo f in Fields(target.GetType()))
                    if (state.TryGetValue(f.Name, out JToken token))
                        f.SetValue(target, FromToken(token, f.FieldType));
            }
        }
        #endregion
    }
}
