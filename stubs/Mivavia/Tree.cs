// Replacement for Mivavia.Fio's Tree: YAML data held as a Newtonsoft JObject and addressed by
// dotted keys such as "includes.files.template".
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Mivavia.Fio
{
    public interface ITree
    {
        JObject Map { get; }
        dynamic GetElement(string key);
        void SetElement(string key, object value);
        void SetElement(string[] path, object value);
        void SetElement(params object[] pathAndValue);
        ITree GetSubTree(string key);
        void SetSubTree(string key, ITree tree);
        void SetSubTree(string key, string name, ITree tree);
        IList<object> GetList(string key);
        void SetList(string key, IList<object> list);
        Dictionary<int, ITree> GetSubTreeList(string key);
        IList<string> GetAllKeys();
    }

    public class Tree : ITree
    {
        /// <summary>
        /// The top-level map: Count is its number of entries, ToString() its JSON text.
        /// </summary>
        public JObject Map { get; }

        public Tree() : this(new JObject())
        {
        }

        internal Tree(JObject map)
        {
            Map = map;
        }

        /// <summary>
        /// A string, a bool, or null for a missing key or a key that holds no plain value.
        /// </summary>
        public dynamic GetElement(string key)
        {
            return (Find(key) as JValue)?.Value;
        }

        public void SetElement(string key, object value)
        {
            SetElement(key.Split('.'), value);
        }

        /// <summary>
        /// Missing parents are created; a null value is stored as null.
        /// </summary>
        public void SetElement(string[] path, object value)
        {
            JObject parent = Map;
            foreach (string part in path.Take(path.Length - 1))
            {
                if (parent[part] is not JObject child)
                {
                    child = new JObject();
                    parent[part] = child;
                }
                parent = child;
            }
            parent[path.Last()] = ToToken(value);
        }

        /// <summary>
        /// The path's parts, then the value: SetElement("import", "containers", name, "image", value).
        /// </summary>
        public void SetElement(params object[] pathAndValue)
        {
            string[] path = pathAndValue.Take(pathAndValue.Length - 1).Select(part => (string) part).ToArray();
            SetElement(path, pathAndValue.Last());
        }

        /// <summary>
        /// The map under the key; changes to it show in this tree. A missing key throws.
        /// </summary>
        public ITree GetSubTree(string key)
        {
            if (Find(key) is not JObject map)
            {
                throw new KeyNotFoundException("Key " + key + " not found.");
            }
            return new Tree(map);
        }

        /// <summary>
        /// Stores a copy, so later changes to either tree stay apart.
        /// </summary>
        public void SetSubTree(string key, ITree tree)
        {
            SetElement(key, tree.Map);
        }

        public void SetSubTree(string key, string name, ITree tree)
        {
            SetElement(key.Split('.').Append(name).ToArray(), tree.Map);
        }

        /// <summary>
        /// Plain items as strings or bools, maps as JObject copies that SetList takes back.
        /// </summary>
        public IList<object> GetList(string key)
        {
            return FindList(key).Select(item => item is JValue value ? value.Value : (object) item.DeepClone()).ToList();
        }

        public void SetList(string key, IList<object> list)
        {
            SetElement(key, new JArray(list.Select(ToToken)));
        }

        /// <summary>
        /// A list of maps, by position.
        /// </summary>
        public Dictionary<int, ITree> GetSubTreeList(string key)
        {
            var trees = new Dictionary<int, ITree>();
            foreach (JToken item in FindList(key))
            {
                if (item is not JObject map)
                {
                    throw new InvalidDataException("Item " + trees.Count + " of " + key + " is no map.");
                }
                trees.Add(trees.Count, new Tree(map));
            }
            return trees;
        }

        /// <summary>
        /// The dotted keys of all leaves in file order; a list and an empty map count as leaves.
        /// </summary>
        public IList<string> GetAllKeys()
        {
            var keys = new List<string>();
            AddKeys(Map, string.Empty, keys);
            return keys;
        }

        private static void AddKeys(JObject map, string prefix, List<string> keys)
        {
            foreach (JProperty property in map.Properties())
            {
                string key = prefix + property.Name;
                if (property.Value is JObject child && child.Count > 0)
                {
                    AddKeys(child, key + ".", keys);
                }
                else
                {
                    keys.Add(key);
                }
            }
        }

        private JToken Find(string key)
        {
            JToken current = Map;
            foreach (string part in key.Split('.'))
            {
                current = (current as JObject)?[part];
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }

        private JArray FindList(string key)
        {
            return Find(key) as JArray ?? throw new KeyNotFoundException("List " + key + " not found.");
        }

        private static JToken ToToken(object value)
        {
            switch (value)
            {
                case null:
                    return JValue.CreateNull();
                case JToken token:
                    return token.DeepClone();
                case ITree tree:
                    return tree.Map.DeepClone();
                default:
                    return new JValue(value);
            }
        }
    }
}
