// Stand-in for Unity's serializer: which fields are serialized, their values as a scene leaves them, and the copy Instantiate makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class FieldSerializer
    {
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const int MaxDepth = 7;

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object) && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Fields))
                {
                    if (IsSerialized(field))
                    {
                        yield return field;
                    }
                }
            }
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized || field.IsDefined(typeof(CompilerGeneratedAttribute)))
            {
                return false;
            }

            return (field.IsPublic || field.IsDefined(typeof(SerializeField))) && IsSerializableType(field.FieldType);
        }

        internal static bool IsSerializableType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }

            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsSerializableElement(type.GetElementType());
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableElement(type.GetGenericArguments()[0]);
            }

            return IsSerializableClassOrStruct(type);
        }

        private static bool IsSerializableElement(Type type)
            => !type.IsArray && !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializableType(type);

        private static bool IsSerializableClassOrStruct(Type type)
        {
            return type.IsSerializable && !type.IsAbstract && !type.IsInterface && !typeof(Delegate).IsAssignableFrom(type)
                   && type.Assembly != typeof(object).Assembly && !type.IsGenericTypeDefinition;
        }

        /// <summary>Gives null serialized fields the values Unity's loader leaves: empty strings, arrays and lists, new serializable objects.</summary>
        internal static void InitializeSerializedFields(object target, int depth = 0)
        {
            if (depth > MaxDepth)
            {
                return;
            }

            foreach (FieldInfo field in SerializedFields(target.GetType()))
            {
                object value = field.GetValue(target);
                Type type = field.FieldType;
                if (value == null)
                {
                    value = CreateDefault(type, depth);
                    if (value != null)
                    {
                        field.SetValue(target, value);
                    }
                }
                else if (type.IsValueType && IsSerializableClassOrStruct(type) && !type.IsPrimitive && !type.IsEnum && type.Assembly != typeof(Object).Assembly)
                {
                    InitializeSerializedFields(value, depth + 1);
                    field.SetValue(target, value);
                }
            }
        }

        private static object CreateDefault(Type type, int depth)
        {
            if (type == typeof(string))
            {
                return "";
            }

            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(type);
            }

            if (!type.IsValueType && !typeof(Object).IsAssignableFrom(type) && IsSerializableClassOrStruct(type) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                object instance = Activator.CreateInstance(type);
                InitializeSerializedFields(instance, depth + 1);
                return instance;
            }

            return null;
        }
    }

    internal static class Cloning
    {
        private const BindingFlags AllFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            switch (original)
            {
                case GameObject go:
                    return CloneGameObject(go, parent, worldPositionStays, position, rotation);
                case Component component:
                    GameObject clone = CloneGameObject(component.gameObject, parent, worldPositionStays, position, rotation);
                    int index = component.gameObject._components.IndexOf(component);
                    return clone._components[index];
                case ScriptableObject so:
                    var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                    var map = new Dictionary<Object, Object> { [so] = copy };
                    CopyFields(so, copy, map, true);
                    copy.name = so.name + "(Clone)";
                    ScriptableObject.OnCreated(copy);
                    return copy;
                default:
                    var duplicate = (Object)original.CloneMemberwise();
                    duplicate.ResetInstanceId();
                    duplicate.name = original.name + "(Clone)";
                    return duplicate;
            }
        }

        private static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CreateTree(original, map);
            root.name = original.name + "(Clone)";

            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component source && !(source is Transform))
                {
                    CopyFields(source, pair.Value, map, false);
                }
            }

            bool active = root.activeSelf;
            root.SetActiveSelfWithoutNotify(false);
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }

            if (position.HasValue)
            {
                root.transform.position = position.Value;
                root.transform.rotation = rotation.Value;
            }
            else if (worldPositionStays && parent != null)
            {
                root.transform.position = original.transform.position;
                root.transform.rotation = original.transform.rotation;
            }

            root.SetActive(active);
            return root;
        }

        private static GameObject CreateTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform.GetType());
            clone.SetActiveSelfWithoutNotify(source.activeSelf);
            clone.tag = source.tag;
            clone.layer = source.layer;
            clone.transform.CopyPoseFrom(source.transform);
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (Component component in source._components)
            {
                if (component is Transform || component._destroyed)
                {
                    continue;
                }

                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.AddClonedComponent(copy);
                map[component] = copy;
            }

            foreach (Transform child in source.transform.ChildrenSnapshot())
            {
                GameObject childClone = CreateTree(child.gameObject, map);
                childClone.SetActiveSelfWithoutNotify(false);
                childClone.transform.SetParent(clone.transform, false);
                childClone.SetActiveSelfWithoutNotify(child.gameObject.activeSelf);
            }

            return clone;
        }

        /// <summary>Copies the serialized state: the serialized fields of project types and the whole state of the engine's own components.</summary>
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, bool serializedOnly)
        {
            for (Type t = source.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo field in t.GetFields(AllFields))
                {
                    if (field.IsLiteral || (field.IsInitOnly && !engineType))
                    {
                        continue;
                    }

                    bool serialized = (field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized && FieldSerializer.IsSerializableType(field.FieldType);
                    if (!serialized && (serializedOnly || !engineType))
                    {
                        continue;
                    }

                    field.SetValue(target, CopyValue(field.GetValue(source), map, 0));
                }
            }

            if (source is Behaviour sourceBehaviour && target is Behaviour targetBehaviour)
            {
                typeof(Behaviour).GetField("_enabled", AllFields).SetValue(targetBehaviour, sourceBehaviour.enabled);
            }
        }

        /// <summary>The state of a serializable class of the engine itself: all its fields (its runtime listeners excepted).</summary>
        private static IEnumerable<FieldInfo> EngineFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(AllFields))
                {
                    if (!field.IsLiteral)
                    {
                        yield return field;
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                case string _:
                    return value;
                case Array array:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        newArray.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                    }

                    return newArray;
            }

            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 7)
            {
                return value;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map, depth + 1));
                }

                return list;
            }

            if (!FieldSerializer.IsSerializableType(type) || type.Assembly == typeof(Object).Assembly && type.IsValueType)
            {
                return value;
            }

            object copy = type.IsValueType ? value : RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType && type.GetConstructor(Type.EmptyTypes) != null)
            {
                copy = Activator.CreateInstance(type);
            }

            if (copy is Events.UnityEventBase)
            {
                return copy;
            }

            IEnumerable<FieldInfo> fields = type.Assembly == typeof(Object).Assembly ? EngineFields(type) : FieldSerializer.SerializedFields(type);
            foreach (FieldInfo field in fields)
            {
                field.SetValue(copy, CopyValue(field.GetValue(value), map, depth + 1));
            }

            return copy;
        }
    }
}
