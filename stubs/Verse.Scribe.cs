/*
 * Stands in for the host game's API (saving and loading) on a plain XML file: Scribe and its Look
 * helpers, run once to save and three times to load (values, then cross references by load id,
 * then post-load), and the saving and loading of a game onto its own maps and things.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum LookMode { Undefined, Value, Deep, Reference }

    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        public static XmlElement curNode;
        private static XmlDocument doc;
        private static readonly Stack<XmlElement> parents = new Stack<XmlElement>();
        private static Dictionary<string, ILoadReferenceable> loadedObjects = new Dictionary<string, ILoadReferenceable>();

        public static void SaveToFile(string path, string rootLabel, Action expose)
        {
            doc = new XmlDocument();
            curNode = (XmlElement)doc.AppendChild(doc.CreateElement(rootLabel));
            mode = LoadSaveMode.Saving;
            try { expose(); }
            finally { mode = LoadSaveMode.Inactive; }
            doc.Save(path);
        }

        /// <summary>Runs expose in each loading pass; references resolve against the known objects.</summary>
        public static void LoadFromFile(string path, string rootLabel, Action expose, IEnumerable<ILoadReferenceable> known = null)
        {
            doc = new XmlDocument();
            doc.Load(path);
            loadedObjects = (known ?? Enumerable.Empty<ILoadReferenceable>())
                .GroupBy(o => o.GetUniqueLoadID()).ToDictionary(g => g.Key, g => g.First());
            try
            {
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    parents.Clear();
                    curNode = doc.DocumentElement;
                    if (curNode.Name == rootLabel) expose();
                }
            }
            finally { mode = LoadSaveMode.Inactive; }
        }

        /// <summary>Saving makes the child node; loading finds it and answers false when it is missing.</summary>
        public static bool EnterNode(string label)
        {
            if (mode == LoadSaveMode.Saving)
            {
                EnterElement((XmlElement)curNode.AppendChild(doc.CreateElement(label)));
                return true;
            }
            if (curNode[label] is not XmlElement child) return false;
            EnterElement(child);
            return true;
        }

        public static void EnterElement(XmlElement el)
        {
            parents.Push(curNode);
            curNode = el;
        }

        public static void ExitNode() => curNode = parents.Pop();

        internal static void WriteValue(string label, string text)
        {
            EnterNode(label);
            curNode.InnerText = text;
            ExitNode();
        }

        internal static T Resolve<T>(string id)
        {
            if (id == "null") return default;
            if (loadedObjects.TryGetValue(id, out ILoadReferenceable obj) && obj is T found) return found;
            Log.Warning("Could not resolve reference to " + id);
            return default;
        }

        internal static object MakeInstance(XmlElement el, Type type, object[] ctorArgs)
        {
            string cls = el.GetAttribute("Class");
            if (!cls.NullOrEmpty()) type = DirectXmlLoader.FindType(cls);
            return Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, ctorArgs.Length == 0 ? null : ctorArgs, null);
        }

        internal static void ExposeDeep(object obj, Type declared)
        {
            if (mode == LoadSaveMode.Saving && obj.GetType() != declared) curNode.SetAttribute("Class", obj.GetType().FullName);
            ((IExposable)obj).ExposeData();
        }
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// Saving ignores defaultValue and forceSave, so any non-null value is written, even one
        /// equal to the default; the real Scribe_Values.Look skips writing a value equal to
        /// defaultValue unless forceSave is set.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
                Scribe.WriteValue(label, ParseHelper.ToString(value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.curNode[label] is XmlElement el ? (T)ParseHelper.FromString(el.InnerText, typeof(T)) : defaultValue;
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T def, string label) where T : Def
        {
            string name = def?.defName;
            Scribe_Values.Look(ref name, label);
            if (Scribe.mode == LoadSaveMode.LoadingVars) def = DefDatabase<T>.GetNamedSilentFail(name);
        }
    }

    public static class Scribe_References
    {
        /// <summary>
        /// saveDestroyedThings is ignored, and a null reference writes nothing, whereas the real
        /// Scribe_References.Look writes "null" for it and, unless the flag is set, for a destroyed
        /// thing too.
        /// </summary>
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null)
                Scribe.WriteValue(label, refee.GetUniqueLoadID());
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = Scribe.curNode[label] is XmlElement el ? Scribe.Resolve<T>(el.InnerText) : default;
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target == null) return;
                Scribe.EnterNode(label);
                Scribe.ExposeDeep(target, typeof(T));
                Scribe.ExitNode();
                return;
            }
            if (Scribe.curNode[label] is not XmlElement el)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars) target = default;
                return;
            }
            if (Scribe.mode == LoadSaveMode.LoadingVars) target = (T)Scribe.MakeInstance(el, typeof(T), ctorArgs);
            if (target == null) return;
            Scribe.EnterElement(el);
            Scribe.ExposeDeep(target, typeof(T));
            Scribe.ExitNode();
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (lookMode == LookMode.Undefined)
                lookMode = typeof(IExposable).IsAssignableFrom(typeof(T)) ? LookMode.Deep : LookMode.Value;
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                Scribe.EnterNode(label);
                foreach (T item in list) WriteItem(item, lookMode, typeof(T));
                Scribe.ExitNode();
                return;
            }
            if (Scribe.curNode[label] is not XmlElement el) return;
            var items = el.ChildNodes.OfType<XmlElement>().ToList();
            if (lookMode == LookMode.Deep)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                    list = items.Select(li => (T)Scribe.MakeInstance(li, typeof(T), ctorArgs)).ToList();
                for (int i = 0; i < items.Count && i < list.Count; i++)
                {
                    Scribe.EnterElement(items[i]);
                    Scribe.ExposeDeep(list[i], typeof(T));
                    Scribe.ExitNode();
                }
            }
            else if (Scribe.mode == PassFor(lookMode))
                list = items.Select(li => ReadItem<T>(li, lookMode)).ToList();
        }

        public static void Look<T>(ref HashSet<T> set, string label, LookMode lookMode = LookMode.Undefined)
        {
            List<T> list = set?.ToList();
            Look(ref list, label, lookMode);
            if (list != null) set = new HashSet<T>(list);
        }

        /// <summary>Saved as a list of keys and a list of values; an entry whose key is lost is dropped.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) return;
                Scribe.EnterNode(label);
                Scribe.EnterNode("keys");
                foreach (K key in dict.Keys) WriteItem(key, keyLookMode, typeof(K));
                Scribe.ExitNode();
                Scribe.EnterNode("values");
                foreach (V value in dict.Values) WriteItem(value, valueLookMode, typeof(V));
                Scribe.ExitNode();
                Scribe.ExitNode();
                return;
            }
            LoadSaveMode pass = keyLookMode == LookMode.Reference || valueLookMode == LookMode.Reference
                ? LoadSaveMode.ResolvingCrossRefs : LoadSaveMode.LoadingVars;
            if (Scribe.mode != pass || Scribe.curNode[label] is not XmlElement el) return;
            var keys = el["keys"].ChildNodes.OfType<XmlElement>().Select(li => ReadItem<K>(li, keyLookMode)).ToList();
            var values = el["values"].ChildNodes.OfType<XmlElement>().Select(li => ReadItem<V>(li, valueLookMode)).ToList();
            dict = new Dictionary<K, V>();
            for (int i = 0; i < keys.Count; i++)
                if (keys[i] != null) dict[keys[i]] = values[i];
        }

        private static LoadSaveMode PassFor(LookMode lookMode) =>
            lookMode == LookMode.Reference ? LoadSaveMode.ResolvingCrossRefs : LoadSaveMode.LoadingVars;

        private static void WriteItem(object item, LookMode lookMode, Type declared)
        {
            Scribe.EnterNode("li");
            if (lookMode == LookMode.Deep) Scribe.ExposeDeep(item, declared);
            else if (lookMode == LookMode.Reference) Scribe.curNode.InnerText = item == null ? "null" : ((ILoadReferenceable)item).GetUniqueLoadID();
            else Scribe.curNode.InnerText = ParseHelper.ToString(item);
            Scribe.ExitNode();
        }

        private static T ReadItem<T>(XmlElement li, LookMode lookMode) =>
            lookMode == LookMode.Reference ? Scribe.Resolve<T>(li.InnerText) : (T)ParseHelper.FromString(li.InnerText, typeof(T));
    }

    /// <summary>
    /// Saves the game's clock and, for each map, its components, areas and spawned things. Loading
    /// goes onto the same maps: the saved things are taken off the map, their saved parts (comps,
    /// hediffs, job, path, mental state) are made anew from the file, then they are spawned again
    /// as loaded things, and last each map component's FinalizeInit runs.
    /// </summary>
    public static class GameDataSaveLoader
    {
        private static Dictionary<Map, List<Thing>> loadedThings;

        public static void SaveGame(string path) => Scribe.SaveToFile(path, "game", ExposeGame);

        public static void LoadGame(string path)
        {
            Game game = Current.Game;
            loadedThings = new Dictionary<Map, List<Thing>>();
            foreach (Map map in game.Maps)
            {
                foreach (Thing t in map.listerThings.AllThings.ToList()) t.DeSpawn();
                map.reservationManager = new AI.ReservationManager();
                loadedThings[map] = new List<Thing>();
            }
            Scribe.LoadFromFile(path, "game", ExposeGame, game.allThings);
            foreach (Map map in game.Maps)
            {
                foreach (Thing t in loadedThings[map]) t.SpawnSetup(map, true);
                foreach (MapComponent comp in map.components) comp.FinalizeInit();
            }
        }

        private static void ExposeGame()
        {
            Game game = Current.Game;
            int ticks = game.tickManager.TicksGame;
            Scribe_Values.Look(ref ticks, "ticks", 0);
            if (Scribe.mode == LoadSaveMode.LoadingVars) game.tickManager.TicksGame = ticks;
            for (int i = 0; i < game.Maps.Count; i++)
            {
                Map map = game.Maps[i];
                if (!Scribe.EnterNode("map" + i)) continue;
                Scribe_Collections.Look(ref map.components, "components", LookMode.Deep, map);
                Scribe_Collections.Look(ref map.areaManager.areas, "areas", LookMode.Deep, map.areaManager);
                if (Scribe.EnterNode("things"))
                {
                    if (Scribe.mode == LoadSaveMode.Saving)
                        foreach (Thing t in map.listerThings.AllThings)
                        {
                            Scribe.EnterNode("li");
                            Scribe.curNode.SetAttribute("id", t.GetUniqueLoadID());
                            t.ExposeData();
                            Scribe.ExitNode();
                        }
                    else
                        foreach (XmlElement li in Scribe.curNode.ChildNodes.OfType<XmlElement>().ToList())
                        {
                            var t = Scribe.Resolve<Thing>(li.GetAttribute("id"));
                            if (t == null) continue;
                            if (Scribe.mode == LoadSaveMode.LoadingVars) loadedThings[map].Add(t);
                            Scribe.EnterElement(li);
                            t.ExposeData();
                            Scribe.ExitNode();
                        }
                    Scribe.ExitNode();
                }
                Scribe.ExitNode();
            }
        }
    }
}
