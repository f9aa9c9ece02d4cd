// Stand-in for the Unity engine's asset bundles (UnityEngine.AssetBundle): builds assets by reflection from a plain-text description.
//
// Description format (one statement per line, '#' starts a comment line):
//   asset NAME ID                      the bundle's asset NAME is the object ID
//   object ID TYPE                     a ScriptableObject of TYPE
//   object ID = TYPE.METHOD(ARG, ...)  an object made by a static method of TYPE
//   gameobject ID NAME [in PARENT]     a GameObject, child of gameobject PARENT
//   component ID TYPE on GAMEOBJECT    a component added to gameobject GAMEOBJECT
//   MEMBER = VALUE                     sets a field or property of the last object above (for a
//                                      gameobject also of its Transform): numbers, true/false,
//                                      "text", vectors and colours as numbers separated by spaces,
//                                      enum names, @ID references, [A, B, ...] arrays.
// Types are found by name across the loaded assemblies. Root gameobjects are prefab assets
// (GameObject.CreateAsset): in no scene, so they run only as the copies Instantiate makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private string path;
        private string[] lines;
        private Dictionary<string, string> assetIds;
        private Dictionary<string, object> built;

        /// <summary>Null (with an error on the console) when the file does not exist.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Console.WriteLine("Unable to open archive file: " + path);
                return null;
            }
            // The file is only read as text lines here, and nothing is built until the first
            // LoadAsset. Unity's LoadFromFile opens a binary archive and returns null for a file
            // it cannot read as one.
            var bundle = new AssetBundle { path = path, lines = File.ReadAllLines(path) };
            bundle.name = Path.GetFileName(path);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;

        public Object LoadAsset(string name, Type type)
        {
            // The first LoadAsset builds every object in the description, whichever asset is asked
            // for, and a bad line anywhere makes that call throw InvalidDataException. Unity loads
            // an asset together with only the objects it depends on.
            Build();
            if (!assetIds.TryGetValue(name, out string id)) return null;
            Object asset = built[id] as Object;
            return asset != null && type.IsInstanceOfType(asset) ? asset : null;
        }

        private void Build()
        {
            if (built != null) return;
            if (lines == null) throw new InvalidOperationException("The AssetBundle has been unloaded");
            assetIds = new Dictionary<string, string>();
            built = new Dictionary<string, object>();
            // First pass creates every object, so members may refer to objects declared later.
            for (int i = 0; i < lines.Length; i++)
            {
                string[] words = Words(lines[i]);
                if (words.Length == 0) continue;
                try { Create(words, lines[i]); }
                catch (Exception e) when (!(e is InvalidDataException)) { throw Error(i, e.Message); }
            }
            object current = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string[] words = Words(lines[i]);
                if (words.Length == 0) continue;
                if (words[0] == "object" || words[0] == "gameobject" || words[0] == "component") { current = built[words[1]]; continue; }
                if (words[0] == "asset") continue;
                int equals = lines[i].IndexOf('=');
                if (equals < 0 || current == null) throw Error(i, "expected MEMBER = VALUE");
                try { SetMember(current, lines[i].Substring(0, equals).Trim(), lines[i].Substring(equals + 1).Trim()); }
                catch (Exception e) when (!(e is InvalidDataException)) { throw Error(i, e.Message); }
            }
        }

        private InvalidDataException Error(int line, string message) =>
            new InvalidDataException($"{Path.GetFileName(path)}:{line + 1}: {message}");

        private static string[] Words(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#")) return Array.Empty<string>();
            return trimmed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        private void Create(string[] words, string line)
        {
            switch (words[0])
            {
                case "asset":
                    assetIds[words[1]] = words[2];
                    break;
                case "object" when words.Length >= 3 && words[2] == "=":
                    built[words[1]] = CallFactory(line.Substring(line.IndexOf('=') + 1).Trim());
                    break;
                case "object":
                    ScriptableObject scriptable = ScriptableObject.CreateInstance(FindType(words[2]));
                    scriptable.name = words[1];
                    built[words[1]] = scriptable;
                    break;
                case "gameobject":
                    bool child = words.Length >= 5 && words[3] == "in";
                    GameObject gameObject = child ? new GameObject(words[2]) : GameObject.CreateAsset(words[2]);
                    if (child) gameObject.transform.SetParent(((GameObject)built[words[4]]).transform, false);
                    built[words[1]] = gameObject;
                    break;
                case "component":
                    if (words.Length < 5 || words[3] != "on") throw new InvalidDataException("expected component ID TYPE on GAMEOBJECT");
                    built[words[1]] = ((GameObject)built[words[4]]).AddComponent(FindType(words[2]));
                    break;
                default:
                    if (!line.Contains('=')) throw new InvalidDataException("unknown statement " + words[0]);
                    break;
            }
        }

        private object CallFactory(string call)
        {
            int open = call.IndexOf('('), dot = call.LastIndexOf('.', open);
            Type type = FindType(call.Substring(0, dot).Trim());
            string method = call.Substring(dot + 1, open - dot - 1).Trim();
            List<string> args = SplitList(call.Substring(open + 1, call.LastIndexOf(')') - open - 1));
            foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                ParameterInfo[] parameters = candidate.GetParameters();
                if (candidate.Name != method || parameters.Length != args.Count) continue;
                object[] values = new object[args.Count];
                try
                {
                    for (int i = 0; i < args.Count; i++) values[i] = Parse(args[i], parameters[i].ParameterType);
                }
                catch (Exception) { continue; }
                return candidate.Invoke(null, values);
            }
            throw new InvalidDataException($"no {type.Name}.{method} taking {args.Count} arguments like ({string.Join(", ", args)})");
        }

        private void SetMember(object target, string member, string text)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                FieldInfo field = t.GetField(member, flags);
                if (field != null) { field.SetValue(target, Parse(text, field.FieldType)); return; }
                PropertyInfo property = t.GetProperty(member, flags);
                if (property != null && property.CanWrite) { property.SetValue(target, Parse(text, property.PropertyType)); return; }
            }
            // A member missing from a GameObject is looked for on its Transform, so a line such as
            // position = 1 2 3 on a gameobject moves it. Unity's serialized data names each
            // component's fields separately.
            if (target is GameObject gameObject) { SetMember(gameObject.transform, member, text); return; }
            throw new InvalidDataException($"{target.GetType().Name} has no member {member}");
        }

        private object Parse(string text, Type type)
        {
            text = text.Trim();
            if (text == "null") return null;
            if (text.StartsWith("@"))
            {
                if (!built.TryGetValue(text.Substring(1), out object o)) throw new InvalidDataException("unknown object " + text);
                if (type.IsInstanceOfType(o)) return o;
                if (o is Component component && type == typeof(GameObject)) return component.gameObject;
                if (o is GameObject gameObject && typeof(Component).IsAssignableFrom(type))
                    return gameObject.GetComponent(type) ?? throw new InvalidDataException($"{text} has no {type.Name}");
                throw new InvalidDataException($"{text} is not a {type.Name}");
            }
            if (type.IsArray)
            {
                if (!text.StartsWith("[") || !text.EndsWith("]")) throw new InvalidDataException("an array is written [A, B, ...]");
                List<string> items = SplitList(text.Substring(1, text.Length - 2));
                Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(Parse(items[i], type.GetElementType()), i);
                return array;
            }
            if (type == typeof(string)) return text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\"") ? text.Substring(1, text.Length - 2) : text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (type.IsValueType)
            {
                // Vectors, quaternions, colours: the constructor taking that many floats.
                float[] numbers = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                ConstructorInfo constructor = type.GetConstructors().FirstOrDefault(c =>
                    c.GetParameters().Length == numbers.Length && c.GetParameters().All(p => p.ParameterType == typeof(float)));
                if (constructor == null) throw new InvalidDataException($"{type.Name} has no constructor of {numbers.Length} floats");
                return constructor.Invoke(numbers.Cast<object>().ToArray());
            }
            throw new InvalidDataException($"cannot write a {type.Name} as text");
        }

        /// <summary>Splits on commas outside quotes.</summary>
        private static List<string> SplitList(string text)
        {
            var items = new List<string>();
            if (text.Trim().Length == 0) return items;
            int start = 0;
            bool quoted = false;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] == '"') quoted = !quoted;
                if (i == text.Length || (text[i] == ',' && !quoted))
                {
                    items.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            return items;
        }

        private static Dictionary<string, List<Type>> typesByName;

        private static Type FindType(string name)
        {
            if (typesByName == null || !typesByName.ContainsKey(name))
            {
                typesByName = new Dictionary<string, List<Type>>();
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type t in types)
                        foreach (string key in new[] { t.Name, t.FullName })
                        {
                            if (key == null) continue;
                            if (!typesByName.TryGetValue(key, out List<Type> list)) typesByName[key] = list = new List<Type>();
                            if (!list.Contains(t)) list.Add(t);
                        }
                }
            }
            if (!typesByName.TryGetValue(name, out List<Type> found)) throw new InvalidDataException("no type named " + name);
            // Types are resolved by their short or full name only, and when several share it, the
            // single one derived from UnityEngine.Object wins. A Unity bundle names a script's
            // class by its assembly, namespace and class.
            List<Type> unity = found.Where(t => typeof(Object).IsAssignableFrom(t)).ToList();
            if (unity.Count == 1) return unity[0];
            if (found.Count == 1) return found[0];
            throw new InvalidDataException($"type name {name} is ambiguous: {string.Join(", ", found.Select(t => t.FullName))}");
        }
    }
}
