/*
 * Stands in for the host game's API (content): defs and their database, the XML def loader for a
 * mod folder, keyed translations, [StaticConstructorOnStartup], mods and their
 * settings, the log and random numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;

        public string LabelCap => (label ?? defName).CapitalizeFirst();
        public virtual void ResolveReferences() { }
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defsList;

        public static void Add(T def)
        {
            if (defsByName.ContainsKey(def.defName))
            {
                Log.Error("Duplicate def " + typeof(T).Name + " " + def.defName);
                return;
            }
            defsList.Add(def);
            defsByName[def.defName] = def;
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            return def;
        }

        public static T GetNamedSilentFail(string defName) =>
            defName != null && defsByName.TryGetValue(defName, out T def) ? def : null;
    }

    /// <summary>Runs the static constructor of the class once the defs are loaded and bound.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    /// <summary>
    /// Reads def XML: the element name is the def class, child elements set public fields, &lt;li&gt;
    /// items fill lists, a Class attribute picks a subclass and a def-typed field names another def
    /// that is looked up once every file is read.
    /// </summary>
    public static class DirectXmlLoader
    {
        private static readonly List<Action> pendingDefRefs = new List<Action>();
        private static readonly List<Def> loadedDefs = new List<Def>();
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        public static IEnumerable<XmlDocument> ReadFolder(string folder)
        {
            if (!Directory.Exists(folder)) yield break;
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                yield return doc;
            }
        }

        /// <summary>
        /// Abstract, Name and ParentName attributes are not read here, so each def element stands
        /// alone; the host merges a def with its parent's XML and does not add abstract defs to the
        /// database.
        /// </summary>
        public static void LoadDefs(XmlDocument doc)
        {
            foreach (XmlElement el in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Type defType = FindType(el.GetAttribute("Class").NullOrEmpty() ? el.Name : el.GetAttribute("Class"));
                if (defType == null || !typeof(Def).IsAssignableFrom(defType))
                {
                    Log.Error("Unknown def class " + el.Name);
                    continue;
                }
                var def = (Def)ParseObject(el, defType);
                typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("Add").Invoke(null, new object[] { def });
                loadedDefs.Add(def);
            }
        }

        /// <summary>Looks up the def names read so far, then lets each new def resolve itself.</summary>
        public static void ResolveAll()
        {
            foreach (Action resolve in pendingDefRefs) resolve();
            pendingDefRefs.Clear();
            foreach (Def def in loadedDefs) def.ResolveReferences();
            loadedDefs.Clear();
        }

        public static Type FindType(string name)
        {
            if (typeCache.TryGetValue(name, out Type cached)) return cached;
            Type found = null;
            foreach (Assembly asm in LoadedModManager.RunningAssemblies)
            {
                found = asm.GetType(name) ?? asm.GetTypes().FirstOrDefault(t => t.Name == name);
                if (found != null) break;
            }
            found ??= Type.GetType(name);
            if (found != null) typeCache[name] = found;
            return found;
        }

        private static object ParseObject(XmlElement el, Type type)
        {
            string cls = el.GetAttribute("Class");
            if (!cls.NullOrEmpty()) type = FindType(cls) ?? type;
            object obj = Activator.CreateInstance(type);
            foreach (XmlElement child in el.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = type.GetField(child.Name, BindingFlags.Public | BindingFlags.Instance);
                if (field == null)
                {
                    Log.Error("No field " + child.Name + " on " + type.Name);
                    continue;
                }
                SetFromXml(child, field.FieldType, v => field.SetValue(obj, v));
            }
            return obj;
        }

        private static void SetFromXml(XmlElement el, Type type, Action<object> set)
        {
            if (typeof(Def).IsAssignableFrom(type))
            {
                string name = el.InnerText.Trim();
                pendingDefRefs.Add(() => set(LookupDef(type, name)));
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (XmlElement li in el.ChildNodes.OfType<XmlElement>())
                {
                    int index = list.Add(itemType.IsValueType ? Activator.CreateInstance(itemType) : null);
                    SetFromXml(li, itemType, v => list[index] = v);
                }
                set(list);
            }
            else if (type == typeof(Type))
                set(FindType(el.InnerText.Trim()));
            else if (type == typeof(string) || type.IsPrimitive || type.IsEnum)
                set(ParseHelper.FromString(el.InnerText.Trim(), type));
            else
                set(ParseObject(el, type));
        }

        private static Def LookupDef(Type type, string name)
        {
            var def = (Def)typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail")
                .Invoke(null, new object[] { name });
            if (def == null) Log.Error("Could not resolve " + type.Name + " named " + name);
            return def;
        }
    }

    public static class ParseHelper
    {
        public static object FromString(string s, Type type)
        {
            Type inner = Nullable.GetUnderlyingType(type);
            if (inner != null) return s.NullOrEmpty() || s == "null" ? null : FromString(s, inner);
            if (type == typeof(string)) return s;
            if (type.IsEnum) return Enum.Parse(type, s);
            if (type == typeof(IntVec3)) return IntVec3.FromString(s);
            if (type == typeof(Vector3)) return Vector3.FromString(s);
            if (type == typeof(Rot4)) return Rot4.FromInt(Array.IndexOf(new[] { "North", "East", "South", "West" }, s));
            return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        }

        public static string ToString(object value) =>
            value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString();
    }

    public static class LanguageDatabase
    {
        private static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        /// <summary>Reads every Keyed file of a language folder: each element's name is a key.</summary>
        public static void LoadKeyedFolder(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement el in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                    keyed[el.Name] = el.InnerText;
            }
        }

        public static bool TryGet(string key, out string text) => keyed.TryGetValue(key, out text);
    }

    public static class Translator
    {
        /// <summary>The keyed text with {0}, {1} … filled from args, or the key itself when it has no text.</summary>
        public static string Translate(this string key, params object[] args)
        {
            // The host's Translate returns a TaggedString, while this stub returns a plain string
            // and fills only numbered placeholders.
            if (!LanguageDatabase.TryGet(key, out string text)) return key;
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + i + "}", ParseHelper.ToString(args[i]));
            return text;
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static string CapitalizeFirst(this string s) =>
            s.NullOrEmpty() ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    public static class StaticConstructorOnStartupUtility
    {
        public static void CallAll()
        {
            foreach (Type type in LoadedModManager.AllTypes()
                         .Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
    }

    public class ModContentPack
    {
        public readonly string RootDir;
        public string FolderName => Path.GetFileName(Path.GetFullPath(RootDir).TrimEnd(Path.DirectorySeparatorChar));

        public ModContentPack(string rootDir) { RootDir = rootDir; }
    }

    public abstract class Mod
    {
        private readonly ModContentPack content;
        private ModSettings modSettings;

        public ModContentPack Content => content;

        protected Mod(ModContentPack content) { this.content = content; }

        /// <summary>Loads the settings from the mod's settings file, or fresh defaults when there is none.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            // A second call with a different settings class throws an InvalidCastException here;
            // the host logs an error for that case instead.
            if (modSettings != null) return (T)modSettings;
            var settings = new T { Mod = this };
            string file = LoadedModManager.SettingsFile(content.FolderName, typeof(T).Name);
            if (File.Exists(file))
                Scribe.LoadFromFile(file, "SettingsBlock", settings.ExposeData);
            modSettings = settings;
            return settings;
        }

        public void WriteSettings()
        {
            if (modSettings == null) return;
            Directory.CreateDirectory(LoadedModManager.SettingsFolder);
            Scribe.SaveToFile(LoadedModManager.SettingsFile(content.FolderName, modSettings.GetType().Name),
                "SettingsBlock", modSettings.ExposeData);
        }

        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => Mod.WriteSettings();
    }

    /// <summary>
    /// Loads the host's own defs, then a mod folder: its Defs/ and Languages/English/Keyed/, its mod
    /// classes, the def references, the [DefOf] fields and the startup static constructors.
    /// </summary>
    public static class LoadedModManager
    {
        /// <summary>The environment variable that points at the folder the mods' settings files live in.</summary>
        public const string SettingsFolderVariable = "HOST_CONFIG_DIR";
        public static readonly List<Assembly> RunningAssemblies = new List<Assembly> { typeof(Def).Assembly };
        private static bool coreLoaded;

        public static string SettingsFolder =>
            Environment.GetEnvironmentVariable(SettingsFolderVariable) is string dir && !dir.NullOrEmpty()
                ? dir : Path.Combine(Path.GetTempPath(), "host-config");

        public static string SettingsFile(string modFolder, string settingsClass) =>
            Path.Combine(SettingsFolder, "Mod_" + modFolder + "_" + settingsClass + ".xml");

        public static IEnumerable<Type> AllTypes() => RunningAssemblies.SelectMany(a => a.GetTypes());

        public static List<Mod> LoadMod(string rootDir, Assembly modAssembly)
        {
            if (!RunningAssemblies.Contains(modAssembly)) RunningAssemblies.Add(modAssembly);
            var docs = new List<XmlDocument>();
            if (!coreLoaded)
            {
                coreLoaded = true;
                Assembly host = typeof(Def).Assembly;
                foreach (string res in host.GetManifestResourceNames().Where(n => n.StartsWith("HostDefs.")).OrderBy(n => n))
                {
                    var doc = new XmlDocument();
                    using (Stream s = host.GetManifestResourceStream(res)) doc.Load(s);
                    docs.Add(doc);
                }
            }
            var content = new ModContentPack(rootDir);
            docs.AddRange(DirectXmlLoader.ReadFolder(Path.Combine(rootDir, "Defs")));
            // The mod's Patches/ edit the def XML before it is read: PatchOperationAdd appends its
            // value's children to each node that its xpath selects.
            foreach (XmlDocument patches in DirectXmlLoader.ReadFolder(Path.Combine(rootDir, "Patches")))
                foreach (XmlElement op in patches.DocumentElement.ChildNodes.OfType<XmlElement>())
                    foreach (XmlDocument doc in docs)
                        foreach (XmlNode node in doc.SelectNodes(op["xpath"].InnerText))
                            foreach (XmlNode child in op["value"].ChildNodes)
                                node.AppendChild(doc.ImportNode(child, true));
            // The patch loop above applies every operation as an add of its value's children,
            // whatever its Class attribute names; the host picks the operation from that
            // attribute, and replace, remove and its other operations act differently.
            docs.ForEach(DirectXmlLoader.LoadDefs);
            LanguageDatabase.LoadKeyedFolder(Path.Combine(rootDir, "Languages", "English", "Keyed"));
            var mods = modAssembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (Mod)Activator.CreateInstance(t, content)).ToList();
            DirectXmlLoader.ResolveAll();
            DefOfHelper.RebindAllDefOfs();
            StaticConstructorOnStartupUtility.CallAll();
            return mods;
        }
    }

    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Message(string text) => Write(text);
        public static void Warning(string text) => Write("Warning: " + text);
        public static void Error(string text) => Write("Error: " + text);

        private static void Write(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class Rand
    {
        private static Random random = new Random(1);

        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        /// <summary>An int from min up to, but not including, max.</summary>
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static float Range(float min, float max) => min + (max - min) * Value;
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            var list = source as IList<T> ?? source.ToList();
            return list.Count == 0 ? default : list[Rand.Range(0, list.Count)];
        }
    }
}
