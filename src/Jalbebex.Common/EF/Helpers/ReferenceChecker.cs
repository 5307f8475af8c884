/*
 * Walks an entity graph by reflection and throws when two distinct objects that compare equal turn
 * up in it. Check starts at the root, or at each item when the root is enumerable. The private
 * Check then recurses through public readable properties typed as an entity or a sequence of
 * entities, and skips properties marked NotMapped. The dictionary uses each object's own Equals
 * and GetHashCode and keeps the first path seen for each key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using Jalbebex.Common.EF;

namespace Jalbebex.Common.EF.Helpers
{
	public class ReferenceChecker
	{
		private readonly object _root;
		private readonly Dictionary<object, EntityEntry> _alreadyChecked = new Dictionary<object, EntityEntry>();

		public ReferenceChecker(object root)
		{
			_root = root;
		}
		
		public void Check()
		{
			var enumerableRoot = _root as IEnumerable;
			if (enumerableRoot != null)
			{
				int index = 0;
				foreach (var o in enumerableRoot)
				{
					// Each top-level path is the item's ToString plus its position, e.g. "Order
					// 5[0]".
					Check(o, string.Format("{0}[{1}]", o, index++));
				}
			}
			else
			{
				Check(_root, _root.ToString());
			}
		}

		private void Check(object obj, string path)
		{
			if (obj == null)
				return;

			EntityEntry existing;
			if (_alreadyChecked.TryGetValue(obj, out existing))
			{
				// Here != compares references. Reaching the same instance again returns quietly,
				// which ends cycles. A different instance that Equals treats as the same key
				// throws and names both paths, e.g. "Order 5[0].Lines[1]" and "Order
				// 5[0].Customer".
				if (obj != existing.Value)
				{
					throw new InvalidOperationException(string.Format("Entity {0} with same ID found in paths {1} and {2}", existing.Value, path, existing.Path));
				}
				return;
			}

			// The object is recorded before its properties are visited, so a back-reference to it
			// stops at the lookup above.
			_alreadyChecked[obj] = new EntityEntry(path, obj);

			var props = obj.GetType().GetProperties();
			foreach (var propertyInfo in props)
			{
				if (propertyInfo.GetCustomAttributes(typeof (NotMappedAttribute), true).Any())
					continue;

				var getMethod = propertyInfo.GetGetMethod(false);
				if (getMethod == null)
					continue;
				object value = getMethod.Invoke(obj, new object[0]);
				if (value == null)
					continue;

				// Only sequences of entities are followed. The sequence is copied into a list
				// before its items are checked, and each item's index goes into its path.
				if (typeof (IEnumerable<IEntity>).IsAssignableFrom(propertyInfo.PropertyType))
				{
					var list = ((IEnumerable<IEntity>) value).ToList();
					int index = 0;
					foreach (var item in list)
					{
						Check(item, string.Format("{0}.{1}[{2}]", path, propertyInfo.Name, index++));
					}
				}
				else if (typeof(IEntity).IsAssignableFrom(propertyInfo.PropertyType))
				{
					Check(value, path + "." + propertyInfo.Name);
				}

			}
		}

		private class EntityEntry
		{
			public string Path { get; private set; }
			public object Value { get; private set; }
			public EntityEntry(string path, object value)
			{
				Path = path;
				Value = value;
			}
		}
	}
}
