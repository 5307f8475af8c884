using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Jalbebex.Common.EF.Helpers
{
    /// <summary>
    /// Визитор для обхода простых графов данных.
    /// <seealso cref="http://stackoverflow.com/questions/466744/iterat-over-all-objects-in-an-object-graph"/>
    /// </summary>
    public static class FastGraphVisitor
    {
        /// <summary>
        /// обходит граф, начиная с объекта, заданного в корне и находит все объекты заданного типа
        /// </summary>    
        public static IEnumerable<T> EnumerateGraph<T>(this object root)
            where T : class
        {
            // The same type both limits which nodes are expanded and which are returned.
            return EnumerateGraph<T, T>(root);
        }

        /// <summary>
        /// обходит граф, начиная с объекта, заданного в корне и находит все объекты индивидуального типа
        /// </summary>    
        public static IEnumerable<TRet> EnumerateGraph<TBaseType, TRet>(this object root)
            where TBaseType : class
            where TRet : class, TBaseType
        {
            var ctx = new GraphContext<object>(root);
            while (ctx.HasNodes())
            {
                var node = ctx.Dequeue();
                if (node == null) yield break;

                // Collections are expanded but never returned. An object that is both a collection
                // and a TBaseType is handled only as a collection.
                if (node is IEnumerable<TBaseType> collection)
                {
                    foreach (var child in collection)
                        ctx.EnqueueNode(child);
                }
                else if (node is TBaseType)
                {
                    
                    // Nodes of TBaseType that are not TRet are still expanded, so TRet objects
                    // below them are found.
                    if (node is TRet entity)
                        yield return entity;


                    // Every public getter is invoked. Only values that are TBaseType or
                    // collections of it are queued, giving breadth-first order.
                    var properties =
                        from p in node.GetType().GetProperties()
                        let method = p.GetGetMethod(false)
                        where method != null
                        let value = method.Invoke(node, null)
                        where value != null && (value is TBaseType || value is IEnumerable<TBaseType>) && !value.GetType().IsPrimitive
                        select value;

                    foreach (var property in properties)
                        ctx.EnqueueNode(property);
                }
            }

        }

        /// <summary>
        /// обходит граф, начиная с корня, и находит все объекты индивидуального типа вместе с их родителями
        /// </summary>    
        public static IEnumerable<KeyValuePair<object, TRet>> EnumerateGraphWithParents<TBaseType, TRet>(this TRet root)
            where TBaseType : class
            where TRet : class, TBaseType
        {
            // The root has a null parent.
            var ctx = new GraphContext<KeyValuePair<object, object>>(new KeyValuePair<object, object>(null, root));
            while (ctx.HasNodes())
            {
                var pair = ctx.Dequeue();
                var node = pair.Value;
                if (node == null) yield break;

                if (node is IEnumerable<TBaseType> collection)
                {
                    // For collection members the recorded parent is the collection object, not the
                    // entity that owns it.
                    foreach (var child in collection)
                        ctx.EnqueueNode(new KeyValuePair<object, object>(node, child));
                }
                else if (node is TBaseType)
                {
                    if (node is TRet entity)
                        yield return new KeyValuePair<object, TRet>(pair.Key, entity);

                    var properties =
                        from p in node.GetType().GetProperties()
                        let method = p.GetGetMethod(false)
                        where method != null
                        let value = method.Invoke(node, null)
                        where value != null && (value is TBaseType || value is IEnumerable<TBaseType>) && !value.GetType().IsPrimitive
                        select value;

                    foreach (var property in properties)
                        ctx.EnqueueNode(new KeyValuePair<object, object>(node, property));
                }
            }
        }


        /// <summary>
        /// Breadth-first queue with a visited set. A node is marked when queued, not when dequeued,
        /// so it enters the queue at most once.
        /// </summary>
        private class GraphContext<T>
        {
            private readonly HashSet<object> _alreadyChecked = new HashSet<object>();
            private readonly Queue<T> _nodesToVisit = new Queue<T>();

            public GraphContext(T root)
            {
                EnqueueNode(root);
            }

            public void EnqueueNode(T entry)
            {
                if (entry == null)
                    return;
                // Deduplication uses Equals/GetHashCode of T. For pairs this means an object
                // reached from two different parents is queued, and returned, once per parent,
                // while a cycle still ends when a (parent, child) pair repeats.
                if (!_alreadyChecked.Contains(entry))
                {
                    _nodesToVisit.Enqueue(entry);
                    _alreadyChecked.Add(entry);
                }
            }

            public bool HasNodes()
            {
                return _nodesToVisit.Count > 0;
            }

            public T Dequeue()
            {
                return _nodesToVisit.Dequeue();
            }
        }
    }
}
