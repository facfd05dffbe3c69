// Stand-in for Unity's ECS (Unity.Entities, Unity.Collections): entities, components and buffers
// kept per entity in plain dictionaries, queries over them, and the fixed-size strings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null => default;
        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity e && Equals(e);
        public override int GetHashCode() => Index * 397 ^ Version;
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    public struct ComponentType
    {
        public enum AccessMode { ReadWrite, ReadOnly }

        // Type indexes are handed out in order of first use, as a stand-in for Unity's TypeManager.
        private static readonly List<Type> Types = new List<Type> { null };
        public int TypeIndex;

        // Access modes are not enforced here.
        public ComponentType(Il2CppSystem.Type type, AccessMode accessMode = AccessMode.ReadWrite) => TypeIndex = IndexOf(type.ManagedType);

        public static ComponentType ReadOnly<T>() => new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<T>(), AccessMode.ReadOnly);
        public static ComponentType ReadWrite<T>() => new ComponentType(Il2CppInterop.Runtime.Il2CppType.Of<T>());

        internal Type ManagedType => Types[TypeIndex];
        internal static Type TypeOf(int typeIndex) => Types[typeIndex];

        private static int IndexOf(Type type)
        {
            lock (Types)
            {
                int index = Types.IndexOf(type);
                if (index > 0) return index;
                Types.Add(type);
                return Types.Count - 1;
            }
        }
    }

    public class EntityManager
    {
        // Components and buffers (as List<T>) by type, per live entity.
        private readonly Dictionary<Entity, Dictionary<Type, object>> _entities = new();
        private readonly Dictionary<int, IntPtr> _rawCopies = new();
        private int _nextIndex = 1;

        public Entity CreateEntity(params ComponentType[] types)
        {
            // Indexes here are never reused and Version stays 1; Unity recycles a destroyed
            // entity's index with a higher Version, so an old handle stops matching.
            var entity = new Entity { Index = _nextIndex++, Version = 1 };
            var components = new Dictionary<Type, object>();
            foreach (var type in types) components[type.ManagedType] = Activator.CreateInstance(type.ManagedType);
            _entities[entity] = components;
            return entity;
        }

        public bool Exists(Entity entity) => _entities.ContainsKey(entity);

        public void DestroyEntity(Entity entity) => _entities.Remove(entity);

        public bool HasComponent<T>(Entity entity) => _entities.TryGetValue(entity, out var c) && c.ContainsKey(typeof(T));

        public bool HasComponent(Entity entity, ComponentType type) =>
            _entities.TryGetValue(entity, out var c) && c.ContainsKey(type.ManagedType);

        public T GetComponentData<T>(Entity entity) where T : struct
        {
            if (_entities.TryGetValue(entity, out var c) && c.TryGetValue(typeof(T), out var value)) return (T)value;
            throw new ArgumentException($"{entity} has no component {typeof(T).Name}.");
        }

        public void SetComponentData<T>(Entity entity, T data) where T : struct
        {
            if (!HasComponent<T>(entity)) throw new ArgumentException($"{entity} has no component {typeof(T).Name}.");
            _entities[entity][typeof(T)] = data;
        }

        public void AddComponentData<T>(Entity entity, T data) where T : struct => Components(entity)[typeof(T)] = data;

        /// <summary>An unmanaged copy of the component, valid until the next call for the same type.</summary>
        public unsafe void* GetComponentDataRawRO(Entity entity, int typeIndex)
        {
            Type type = ComponentType.TypeOf(typeIndex);
            object value = Components(entity)[type];
            if (!_rawCopies.TryGetValue(typeIndex, out IntPtr copy))
                _rawCopies[typeIndex] = copy = Marshal.AllocHGlobal(Marshal.SizeOf(type));
            Marshal.StructureToPtr(value, copy, false);
            return (void*)copy;
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
        {
            var list = new List<T>();
            Components(entity)[typeof(T)] = list;
            return new DynamicBuffer<T>(list);
        }

        /// <summary>
        /// isReadOnly is ignored, so writes through the returned buffer always land; in Unity,
        /// safety checks reject writes to a buffer fetched read-only.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct
        {
            if (Components(entity).TryGetValue(typeof(T), out var list)) return new DynamicBuffer<T>((List<T>)list);
            throw new ArgumentException($"{entity} has no buffer {typeof(T).Name}.");
        }

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new EntityQuery(this, types);

        /// <summary>Every component and buffer of the entity, for the network that copies events between worlds.</summary>
        internal IEnumerable<object> GetAllComponents(Entity entity) => Components(entity).Values.ToList();

        internal void AddComponentObject(Entity entity, object component) => Components(entity)[component.GetType()] = component;

        internal IEnumerable<Entity> With(ComponentType[] types) =>
            _entities.Where(e => types.All(t => e.Value.ContainsKey(t.ManagedType))).Select(e => e.Key).OrderBy(e => e.Index);

        private Dictionary<Type, object> Components(Entity entity) =>
            _entities.TryGetValue(entity, out var c) ? c : throw new ArgumentException($"{entity} does not exist.");
    }

    public struct EntityQuery
    {
        private readonly EntityManager _em;
        private readonly ComponentType[] _types;

        public EntityQuery(EntityManager em, ComponentType[] types)
        {
            _em = em;
            _types = types;
        }

        /// <summary>
        /// The allocator is ignored and entities come sorted by Index; Unity allocates the array
        /// with the given allocator and returns entities in chunk order.
        /// </summary>
        public Unity.Collections.NativeArray<Entity> ToEntityArray(Unity.Collections.Allocator allocator) =>
            new Unity.Collections.NativeArray<Entity>(_em.With(_types).ToArray());
    }

    /// <summary>A view of an entity's buffer: writes through the indexer change the entity's buffer.</summary>
    public struct DynamicBuffer<T> where T : struct
    {
        private readonly List<T> _items;
        internal DynamicBuffer(List<T> items) => _items = items;
        public int Length => _items.Count;
        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
        public void Add(T item) => _items.Add(item);
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;

        protected internal virtual void OnCreate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnUpdate() { }
    }

    public class World
    {
        public static readonly List<World> s_AllWorlds = new List<World>();
        private static nint _nextPointer = 0x1000;
        private readonly List<SystemBase> _systems = new List<SystemBase>();

        public World(string name)
        {
            Name = name;
            Pointer = _nextPointer += 0x100;
            s_AllWorlds.Add(this);
        }

        public string Name { get; }
        public nint Pointer { get; }
        public EntityManager EntityManager { get; } = new EntityManager();

        public T CreateSystem<T>() where T : SystemBase, new()
        {
            var system = new T { World = this };
            _systems.Add(system);
            system.OnCreate();
            return system;
        }

        public T GetExistingSystemManaged<T>() where T : class => _systems.OfType<T>().FirstOrDefault();

        /// <summary>Runs every system's update in the order they were created.</summary>
        public void Update()
        {
            foreach (var system in _systems) system.OnUpdate();
        }

        /// <summary>
        /// Dispose only removes the world from s_AllWorlds; Unity also destroys the world's systems
        /// and entities.
        /// </summary>
        public void Dispose() => s_AllWorlds.Remove(this);
    }
}

namespace Unity.Entities.Exposed
{
    // The namespace exists in the game's libraries; the plugin imports it and uses nothing of it here.
    internal static class NamespaceAnchor { }
}

namespace Unity.Mathematics
{
    // The namespace exists in the game's libraries; the plugin imports it and uses nothing of it here.
    internal static class NamespaceAnchor { }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IEnumerable<T>
    {
        private T[] _items;
        public NativeArray(T[] items) => _items = items;
        public int Length => _items.Length;
        public bool IsCreated => _items != null;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Dispose() => _items = null;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>UTF-8 text of at most Capacity bytes; longer text is refused, as Unity's fixed strings do.</summary>
    public abstract class FixedStringRules
    {
        internal static string Check(string text, int capacity)
        {
            if (Encoding.UTF8.GetByteCount(text ?? "") > capacity)
                throw new ArgumentException($"Text of {Encoding.UTF8.GetByteCount(text)} bytes does not fit {capacity} bytes: {text}");
            return text ?? "";
        }
    }

    public struct FixedString64Bytes
    {
        private readonly string _text;
        public FixedString64Bytes(string text) => _text = FixedStringRules.Check(text, 61);
        public override string ToString() => _text ?? "";
    }

    public struct FixedString128Bytes
    {
        private readonly string _text;
        public FixedString128Bytes(string text) => _text = FixedStringRules.Check(text, 125);
        public override string ToString() => _text ?? "";
    }

    public struct FixedString512Bytes
    {
        private readonly string _text;
        public FixedString512Bytes(string text) => _text = FixedStringRules.Check(text, 509);
        public override string ToString() => _text ?? "";
    }
}
