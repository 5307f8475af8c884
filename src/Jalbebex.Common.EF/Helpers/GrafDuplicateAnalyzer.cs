using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Common.Logging;

namespace Jalbebex.Common.EF.Helpers
{
    /// <summary>
    /// Класс, предоставляющий методы для поиска дубликатов объектов (однотипных сущностей) в графах перед сохранением,
    /// обработке исключения о дублирующихся сущностях в контексте и т.п.
    /// НАБРОСОК
    /// </summary>
    public static class GrafDuplicateAnalyzer
    {
        /// <summary>
        /// Принимает коллекцию объектов, с которой работал контекст данных, и выдает исключение, если в ней
        /// обнаружатся дублирующиеся экземпляры объектов, которые соответствуют одной и той же строке в базе.
        /// Использует отладочную компиляцию, т.к. работа данного метода требует большого объема вычислений.
        /// </summary>
        [Conditional("DEBUG")]
        public static void AnalyzeObjectGraphForDuplicates(IEnumerable<object> outputs)
        {
            // Calls to this method are dropped from builds without DEBUG. Every IEntity<long> in
            // the graph is grouped by its EntityId, together with the path where it was found, for
            // the error text.
            var entities = new GrafEntityDictionary();

            new EntityGraphVisitor(outputs).Visit<IEntity<long>>(
                delegate(string path, IEntity<long> entity, object parent)
                {
                    List<Tuple<string, IEntity>> paths;
                    // Unsaved entities of one type that share a TempId fall under the same key.
                    var key = new EntityId<long>(entity);
                    if (!entities.TryGetValue(key, out paths))
                    {
                        paths = new List<Tuple<string, IEntity>>();
                        entities[key] = paths;
                    }
                    paths.Add(new Tuple<string, IEntity>(path, entity));
                });

            //ищем дубликаты
            foreach (var entitiesGroup in entities)
            {
                for (var i = 0; i < entitiesGroup.Value.Count; i++)
                {
                    for (var j = i + 1; j < entitiesGroup.Value.Count; j++)
                    {
                        // One instance reached by several paths is allowed, for instance when it
                        // is listed twice at the root. Only a distinct instance with the same key
                        // throws, and only the first such pair is reported.
                        if (!ReferenceEquals(entitiesGroup.Value[i].Item2, entitiesGroup.Value[j].Item2))
                        {
                            throw new ApplicationException("В результате выполнения серверной операции в графе обнаружены разные экземпляры одного и того же объекта:\n" +
                                                           $"1. {entitiesGroup.Value[i].Item2} (по пути {entitiesGroup.Value[i].Item1})\n" +
                                                           $"2. {entitiesGroup.Value[j].Item2} (по пути {entitiesGroup.Value[j].Item1})");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Принимает исключения, являющиеся следствием обработки неоднозначного графа (когда в графе содержатся разные
        /// экземпляры сущностей, соответствующие одной и той же строке в базе. В текст исключения включается расшифровка.
        /// </summary>
        public static void HandleMultipleEntitiesError<T>(Exception ex, List<T> entityList)
            where T : class, IEntity<long>
        {
            // если дело не в этом, выходим.
            var regex = new Regex("Saving or accepting changes failed because more than one entity of type '(?<type>.*)' have the same primary key value");
            // Only the duplicate primary key message is handled. For any other exception the
            // method returns without throwing, so the caller must rethrow.
            var match = regex.Match(ex.Message);

            if (match.Success)
            {
                var type = match.Groups["type"].Value;
                var exceptionText = new StringBuilder();
                new EntityGraphVisitor(entityList).Visit<IEntity<long>>(delegate(string path, IEntity<long> entity, object parent)
                {
                    // Matching is by full type name exactly as captured from the message.
                    if (entity != null && entity.GetType().FullName == type)
                    {
                        exceptionText.AppendLine($"{type}#{entity.Id} found at path {path}");
                    }
                });
                // If no entity of that type is found in the list, nothing is thrown here either.
                if (exceptionText.Length > 0)
                    throw new InvalidOperationException("Entity attached multiple times:\n" + exceptionText, ex);
            }
        }
    }
}
