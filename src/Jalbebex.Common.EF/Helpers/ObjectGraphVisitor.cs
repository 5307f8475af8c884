/*
 * Walks an object graph depth-first through its public properties by reflection. For every object
 * of the requested type it reaches, it calls the callback with a dotted path, the object and its
 * parent. Visit first asks the overridable hooks which collection types and single-valued property
 * types to follow. It then starts from the root, or from each non-null item if the root is
 * enumerable. A set of already visited objects, kept for the visitor's lifetime, stops cycles and
 * repeated visits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Jalbebex.Common.EF.Helpers
{
    /// <summary>
    /// Визитор для перебора объектного графа, но в c# порядке
    /// </summary>
    public class ObjectGraphVisitor
    {
        private readonly object _root;
        private Type _collectionType;
        private Type _propertyType;
        private readonly HashSet<object> _alreadyChecked = new HashSet<object>();

        public ObjectGraphVisitor(object root)
        {
            _root = root ?? throw new ArgumentNullException("root");
        }

        private void Initialize()
        {
            _collectionType = GetCollectionType();
            _propertyType = GetPropertyType();
        }

        public void Visit<T>(Action<string, T, object> callback)
            where T: class
        {
            Initialize();

            if (_root is IEnumerable rootCollection)
            {
                var i = 0;
                foreach (var val in rootCollection)
                {
                    // The index counts only non-null items, so a root {a, null, b} yields paths
                    // ROOT[0] and ROOT[1]; collection indices below count only visited items the
                    // same way.
                    if (val != null)
                        VisitInternal(null, val, callback, $"ROOT[{i++}]");
                }
            }
            else
            {
                VisitInternal(null, _root, callback, "ROOT");
            }
        }

        private void VisitInternal<T>(object parent, object obj, Action<string, T, object> callback, string path)
            where T: class
        {
            if (obj == null) return;
            // Marking before recursing stops a child's back-reference to this object from entering
            // it again.
            _alreadyChecked.Add(obj);

            if (obj is T ts)
                callback(path, ts, parent);

            // Indexers are skipped because they cannot be read without arguments.
            var properties = obj.GetType().GetProperties().Where(p => !p.GetIndexParameters().Any());
            foreach (var prop in properties)
            {
                // The collection hook is tested first, so a property matching both hooks is
                // enumerated rather than visited as one value.
                if (_collectionType.IsAssignableFrom(prop.PropertyType))
                {
                    var collection = prop.GetValue(obj);
                    if (collection == null)
                        continue;
                    int i = 0;
                    foreach (var val in (IEnumerable)collection)
                    {
                        if (val == null)
                            continue;
                        if (_alreadyChecked.Contains(val))
                            continue;

                        VisitInternal<T>(obj, val, callback, $"{path}.{prop.Name}[{i++}]");
                    }
                }
                else if (_propertyType == null || _propertyType.IsAssignableFrom(prop.PropertyType))
                {
                    var val = prop.GetValue(obj);
                    if (val == null)
                        continue;
                    if (_alreadyChecked.Contains(val))
                        continue;

                    VisitInternal<T>(obj, val, callback, $"{path}.{prop.Name}");
                }
            }
        }

        protected virtual Type GetCollectionType()
        {
            return typeof(IEnumerable);
        }

        /// <summary>
        /// Null means no filter: every non-collection property value is followed.
        /// </summary>
        protected virtual Type GetPropertyType()
        {
            return null;
        }
    }
}
