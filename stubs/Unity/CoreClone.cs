// Stand-in for the Unity engine (UnityEngine core): Object.Instantiate's copy of hierarchies, components and fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Copy rules: a script's fields are copied as the engine serialises them (public or [SerializeField], not
    // [NonSerialized] or readonly); engine types (namespaces UnityEngine*, Unity.*, TMPro) have all their fields
    // copied. References to objects inside the original point at their copies; arrays and List<> are copied;
    // [Serializable] classes of scripts are copied deeply; engine types' dictionaries and hash sets are copied, their other references shared.
    internal static class Cloner
    {
        static readonly HashSet<Type> s_coreBases = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
            typeof(Transform), typeof(GameObject), typeof(ScriptableObject),
        };

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                Object copy = NewInstance(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject)
                {
                    Lifecycle.Call(copy, "Awake");
                    Lifecycle.Call(copy, "OnEnable");
                }
                return copy;
            }

            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CloneTree(srcRoot, map, pairs);
            root.name = srcRoot.name + "(Clone)";
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);

            Transform rt = root.transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
            }
            if (position.HasValue)
            {
                rt.position = position.Value;
                rt.rotation = rotation ?? Quaternion.identity;
            }
            Lifecycle.Refresh(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = src.transform is RectTransform ? new GameObject(src.name, typeof(RectTransform)) : new GameObject(src.name);
            go.tag = src.tag;
            go.layer = src.layer;
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            Transform s = src.transform, d = go.transform;
            d.m_localPosition = s.m_localPosition;
            d.m_localRotation = s.m_localRotation;
            d.m_localScale = s.m_localScale;
            map[s] = d;
            pairs.Add((s, d));
            foreach (Component c in src.m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                Component copy = Lifecycle.Create(c.GetType());
                copy.Attach(go);
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in s.m_children.ToArray())
            {
                GameObject cg = CloneTree(child.gameObject, map, pairs);
                cg.transform.m_parent = d;
                d.m_children.Add(cg.transform);
            }
            return go;
        }

        static Object NewInstance(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return (Object)Activator.CreateInstance(type, true);
            var o = (Object)RuntimeHelpers.GetUninitializedObject(type);
            o.Register();
            return o;
        }

        static bool IsEngineType(Type t)
        {
            string ns = t.Namespace ?? "";
            return ns.StartsWith("UnityEngine") || ns.StartsWith("Unity.") || ns.StartsWith("TMPro");
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object) && !s_coreBases.Contains(t); t = t.BaseType)
            {
                bool all = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!all && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    if (TryCopy(f.GetValue(src), map, all, depth, out object v)) f.SetValue(dst, v);
                }
            }
        }

        static bool TryCopy(object value, Dictionary<Object, Object> map, bool shareOthers, int depth, out object result)
        {
            result = value;
            // A null reference stays null in the copy, whereas Unity's serializer has no null for
            // plain [Serializable] classes of scripts and gives the clone a new instance for such
            // a field.
            if (value == null) return true;
            if (value is Object o)
            {
                if (map.TryGetValue(o, out Object mapped)) result = mapped;
                return true;
            }
            Type vt = value.GetType();
            if (vt.IsPrimitive || vt.IsEnum || vt.IsValueType || value is string) return true;
            if (value is Array arr && arr.Rank == 1)
            {
                Array copy = Array.CreateInstance(vt.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    copy.SetValue(TryCopy(arr.GetValue(i), map, shareOthers, depth + 1, out object e) ? e : null, i);
                result = copy;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (object item in (IList)value)
                    list.Add(TryCopy(item, map, shareOthers, depth + 1, out object e) ? e : null);
                result = list;
                return true;
            }
            if (shareOthers)
            {
                if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(HashSet<>))
                {
                    result = Activator.CreateInstance(vt, value);
                    return true;
                }
                if (!vt.IsGenericType || vt.GetGenericTypeDefinition() != typeof(Dictionary<,>)) return true;
                var dict = (IDictionary)Activator.CreateInstance(vt);
                foreach (DictionaryEntry entry in (IDictionary)value)
                    dict[TryCopy(entry.Key, map, true, depth + 1, out object k) ? k : entry.Key] = TryCopy(entry.Value, map, true, depth + 1, out object v) ? v : null;
                result = dict;
                return true;
            }
            // Nesting of [Serializable] objects stops at depth 8 here, where Unity's serializer
            // allows ten levels: past it, TryCopy returns false, so a field keeps the value its
            // constructor gave the copy and an array or list slot gets null.
            if (vt.IsDefined(typeof(SerializableAttribute), false) && !(value is Delegate) && depth < 8 && vt.Namespace?.StartsWith("System") != true)
            {
                object copy = vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(vt, true)
                    : RuntimeHelpers.GetUninitializedObject(vt);
                CopyFields(value, copy, map, depth + 1);
                result = copy;
                return true;
            }
            return false;
        }
    }
}
