/*
 * Tracks, per property Type, the old and new value of a change. The map is created on the first
 * change, and lookups give null for types with no recorded change. Merge folds another instance's
 * changes into this one.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
	public class PropertyChangeSupport {
		static readonly PropertyChangeInfo[] EMPTY = new PropertyChangeInfo[0];
		Dictionary<System.Type, PropertyChangeInfo> myTypeToPropertyChangeMap;

		public void OnPropertyChanged(System.Type propertyType, object oldValue, object newValue) {
			if (myTypeToPropertyChangeMap == null)
				myTypeToPropertyChangeMap = new Dictionary<System.Type, PropertyChangeInfo>();
			// A repeat call for the same type replaces the whole entry: changing A to B and then B
			// to C keeps B as the old value.
			myTypeToPropertyChangeMap[propertyType] = new PropertyChangeInfo(propertyType, oldValue, newValue);
		}

		public bool IsPropertyChanged(System.Type propertyType) {
			return GetPropertyChangeInfo(propertyType) != null;
		}

		public object GetOldValue(System.Type propertyType) {
			// Only for changed types: an unchanged type gives null here and the member access
			// throws, so check IsPropertyChanged first.
			return GetPropertyChangeInfo(propertyType).OldValue;
		}

		public object GetNewValue(System.Type propertyType) {
			return GetPropertyChangeInfo(propertyType).NewValue;
		}

		public PropertyChangeInfo GetPropertyChangeInfo(System.Type propertyType) {
			if (myTypeToPropertyChangeMap == null)
				return null;
			PropertyChangeInfo propertyChangeInfo;
			if (myTypeToPropertyChangeMap.TryGetValue(propertyType, out propertyChangeInfo))
				return propertyChangeInfo;
			return null;
		}

		/// <summary>
		/// Builds a new map. A type changed on both sides gets this instance's info merged with the
		/// other's; a type changed on only one side keeps its info as it is. This instance is then
		/// modified and returned.
		/// </summary>
		public PropertyChangeSupport Merge(PropertyChangeSupport other) {
			var map = new Dictionary<System.Type, PropertyChangeInfo>();
			foreach (var info in other.GetChangedProperties()) {
				PropertyChangeInfo thisInfo = GetPropertyChangeInfo(info.PropertyType);
				if (thisInfo == null)
					map.Add(info.PropertyType, info);
				else
					map.Add(thisInfo.PropertyType, thisInfo.MergeWith(info));
			}
			foreach (var info in GetChangedProperties()) {
				if (!map.ContainsKey(info.PropertyType)) {
					map.Add(info.PropertyType, info);
				}
			}
			myTypeToPropertyChangeMap = map;
			return this;
		}

		public ICollection<PropertyChangeInfo> GetChangedProperties() {
			return myTypeToPropertyChangeMap == null ? EMPTY : myTypeToPropertyChangeMap.Values.AsReadOnly();
		}
	}
}
