using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Components {
    // Maintains a map from all types to descriptors, as populated from the custom and type descriptors.
    internal class ComponentInterfaceMap {
        /// <summary>
        /// Never mutated in place: writers build a new dictionary and swap the reference, so a
        /// reader keeps a consistent snapshot.
        /// </summary>
        private Dictionary<Type, ComponentInterfaceMapEntry> myInterfaceMap = new Dictionary<Type, ComponentInterfaceMapEntry>(8);

        /// <summary>
        /// Builds a dictionary mapping from each interface of each descriptor to the descriptor
        /// </summary>
        /// <param name="descriptors"></param>
        /// <returns>A dictionary from an interface (or open generic type) to the components that expose it</returns>
        private static OneToListMap<Type, IComponentDescriptor> BuildTypeMap(IList<IComponentDescriptor> descriptors) {
            var map = new OneToListMap<Type, IComponentDescriptor>();

            // NOTE: We want to allow users to use System.Object as an alias for whatever the specific type is
            // e.g. AddComponent<object>(), and not have all descriptors resolve to a
            // single instance (e.g. ViewableCollection<object> rather than ViewableCollection<T>)
            foreach (var descriptor in descriptors) {
                foreach (var type in descriptor.Interfaces) {
                    // System.Object is skipped so that asking for object does not collapse every
                    // descriptor into one entry.
                    if (type != TypeOf.Object) {
                        map.Add(type, descriptor);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Given a set of descriptors, add them to this type map, returning a one-to-many map showing the relationship
        /// between the descriptors and the types they expose. This map is a backup of the data in the main map and
        /// is used for removing descriptors that are removed from the container
        /// </summary>
        /// <param name="descriptors"></param>
        /// <returns></returns>
        public OneToListMap<Type, IComponentDescriptor> AddDescriptors(IList<IComponentDescriptor> descriptors) {
            // New datastructure that has one entry for each type a descriptor exposes
            var addedForDescriptors = BuildTypeMap(descriptors);

            // Entries are cloned so the published map is not changed while it may be read; only
            // the clone is modified.
            var newTypeMap = myInterfaceMap.ToDictionary(pair => pair.Key, pair => new ComponentInterfaceMapEntry(pair.Value, pair.Key));
            foreach (var typeToComponentDescriptors in addedForDescriptors) {
                var type = typeToComponentDescriptors.Key;
                if (!newTypeMap.TryGetValue(type, out var entry)) {
                    entry = new ComponentInterfaceMapEntry();
                    newTypeMap.Add(type, entry);
                }

                // For a type with no prior entry and exactly one new descriptor, the entry stores
                // that descriptor directly rather than a list.
                entry.AddRange(typeToComponentDescriptors.Value);
            }

            // The reference swap publishes all added types at once.
            myInterfaceMap = newTypeMap;

            // The caller keeps this map and must pass it back to RemoveDescriptors to undo exactly
            // this addition.
            return addedForDescriptors;
        }

        /// <summary>
        /// Take a data structure mapping from one type to descriptor and based on that
        /// removes all descriptors from the inner and outer collections
        /// </summary>
        /// <param name="typeMap"></param>
        public void RemoveDescriptors(OneToListMap<Type, IComponentDescriptor> typeMap) {
            // NOTE: Bit too expensive in some cases
            var newTypeMap = myInterfaceMap.ToDictionary(pair => pair.Key, pair => new ComponentInterfaceMapEntry(pair.Value, pair.Key));

            // Every key here was added by AddDescriptors, so the indexer is expected to find it;
            // an unknown key would throw KeyNotFoundException.
            foreach (var key in typeMap) {
                // This is safe. If we have a key, we've added to newTypeMap with the same key
                // From typeMap, which should have been made from descriptors[n].Interfaces
                newTypeMap[key.Key].RemoveRange(key.Value);
            }

            // Emptied entries stay in the map, so ContainsType can still return true for a type
            // that has no descriptors.
            myInterfaceMap = newTypeMap;
        }

        public bool TryGetValue(Type type, out ComponentInterfaceMapEntry entry)
        {
            return myInterfaceMap.TryGetValue(type, out entry);
        }

        public bool ContainsType(Type type)
        {
            return myInterfaceMap.ContainsKey(type);
        }
    }
}
