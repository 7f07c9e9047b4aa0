/*
 * Stand-in for the host game: saving and loading through ExposeData into an XML file. Loading
 * runs in three passes, as the host's does: LoadingVars builds every object, ResolvingCrossRefs
 * calls ExposeData again on each loaded object so references find their targets, and
 * PostLoadInit calls it once more. A key missing from the file loads its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement curNode;
        private static readonly List<(IExposable obj, XElement node)> loaded = new List<(IExposable, XElement)>();
        private static readonly Dictionary<string, ILoadReferenceable> refs = new Dictionary<string, ILoadReferenceable>();

        /// <summary>
        /// Saves one object under a root element to a file.
        /// </summary>
        public static void SaveToFile(IExposable root, string rootName, string path)
        {
            mode = LoadSaveMode.Saving;
            var doc = new XElement(rootName);
            try
            {
                curNode = doc;
                root.ExposeData();
                doc.Save(path);
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curNode = null;
            }
        }

        /// <summary>
        /// Loads a file's root element into an object made by the caller, then resolves references
        /// and runs the post-load pass over every object read.
        /// </summary>
        public static void LoadFromFile(IExposable root, string path)
        {
            loaded.Clear();
            refs.Clear();
            XElement doc = XDocument.Load(path).Root;
            try
            {
                mode = LoadSaveMode.LoadingVars;
                Loaded(root, doc);
                curNode = doc;
                root.ExposeData();
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach (var (obj, node) in loaded.ToList())
                    {
                        curNode = node;
                        obj.ExposeData();
                    }
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curNode = null;
                loaded.Clear();
                refs.Clear();
            }
        }

        internal static void Loaded(IExposable obj, XElement node)
        {
            loaded.Add((obj, node));
            if (obj is ILoadReferenceable r) refs[r.GetUniqueLoadID()] = r;
        }

        internal static T Resolve<T>(string id) where T : class =>
            id != null && refs.TryGetValue(id, out var r) ? r as T : null;

        internal static XElement Child(string label) => curNode?.Element(label);

        internal static string ToText(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString();

        internal static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes a deep object under a node, with its class so loading can make it again.
        /// </summary>
        internal static XElement WriteDeep(string label, IExposable obj)
        {
            var el = new XElement(label);
            if (obj == null)
            {
                el.SetAttributeValue("IsNull", "True");
                return el;
            }
            el.SetAttributeValue("Class", obj.GetType().FullName);
            XElement parent = curNode;
            curNode = el;
            obj.ExposeData();
            curNode = parent;
            return el;
        }

        internal static T ReadDeep<T>(XElement el, object[] ctorArgs)
        {
            if (el == null || el.Attribute("IsNull") != null) return default;
            Type type = GenTypes.GetTypeByName(el.Attribute("Class")?.Value) ?? typeof(T);
            var obj = (IExposable)Activator.CreateInstance(type, ctorArgs.Length > 0 ? ctorArgs : null);
            XElement parent = curNode;
            curNode = el;
            obj.ExposeData();
            curNode = parent;
            // Registered once its own data, and so its load id, has been read.
            Loaded(obj, el);
            return (T)obj;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // Every non-null value is written, even one equal to defaultValue, unlike the
                // host, which leaves such a value out of the file. Since a missing key loads its
                // default, reading back gives the same value either way.
                if (value != null) Scribe.curNode.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement el = Scribe.Child(label);
                value = el == null ? defaultValue : (T)Scribe.FromText(el.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null) Scribe.curNode.Add(new XElement(label, value.defName));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                value = DefDatabase<T>.GetNamedSilentFail(Scribe.Child(label)?.Value);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.curNode.Add(Scribe.WriteDeep(label, target));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                target = Scribe.ReadDeep<T>(Scribe.Child(label), ctorArgs);
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T target, string label) where T : class, ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target != null) Scribe.curNode.Add(new XElement(label, target.GetUniqueLoadID()));
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                target = Scribe.Resolve<T>(Scribe.Child(label)?.Value);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode mode = LookMode.Undefined, params object[] ctorArgs)
        {
            IEnumerable<T> items = list;
            Look(ref items, label, mode, ctorArgs);
            list = items?.ToList();
        }

        public static void Look<T>(ref HashSet<T> set, string label, LookMode mode = LookMode.Undefined)
        {
            IEnumerable<T> items = set;
            Look(ref items, label, mode, Array.Empty<object>());
            set = items == null ? null : new HashSet<T>(items);
        }

        /// <summary>
        /// Each entry is an li element: a value's text, a deep object, a reference id or a def
        /// name. A list loads as null when its key is missing, as the host's does.
        /// </summary>
        private static void Look<T>(ref IEnumerable<T> items, string label, LookMode mode, object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (items == null) return;
                var el = new XElement(label);
                XElement parent = Scribe.curNode;
                Scribe.curNode = el;
                foreach (T item in items)
                {
                    if (mode == LookMode.Deep) el.Add(Scribe.WriteDeep("li", (IExposable)item));
                    else if (mode == LookMode.Reference) el.Add(new XElement("li", ((ILoadReferenceable)item)?.GetUniqueLoadID()));
                    else if (mode == LookMode.Def) el.Add(new XElement("li", (item as Def)?.defName));
                    else el.Add(new XElement("li", Scribe.ToText(item)));
                }
                Scribe.curNode = parent;
                parent.Add(el);
                return;
            }

            XElement node = Scribe.Child(label);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (mode == LookMode.Reference) { items = null; return; }
                items = node?.Elements("li").Select(li =>
                    mode == LookMode.Deep ? Scribe.ReadDeep<T>(li, ctorArgs)
                    : mode == LookMode.Def ? (T)typeof(DefDatabase<>).MakeGenericType(typeof(T)).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { li.Value })
                    : (T)Scribe.FromText(li.Value, typeof(T))).ToList();
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && mode == LookMode.Reference && node != null)
            {
                items = node.Elements("li").Select(li => (T)(object)Scribe.Resolve<ILoadReferenceable>(li.Value)).ToList();
            }
        }
    }
}
