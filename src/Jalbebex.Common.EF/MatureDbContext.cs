/*
 * EF6 context with a detached-graph save mode, in which automatic change detection is off and
 * entity states are set explicitly. Entities loaded by tracked queries get a dictionary snapshot
 * of their original values. Before saving, PrepareForSave clears tracking and AttachGraph adds the
 * whole graph and resets stored entities to Unchanged. It then gives each entry a state from its
 * delete flag and snapshot, flagging only properties that differ, and stamps the audit fields.
 * SaveChanges raises OnSaving with the pending changes, and UpdateOriginalValuesInAttachedEntities
 * refreshes the snapshots afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Threading;
using Common.Logging;
using Jalbebex.Common.EF.Events;

namespace Jalbebex.Common.EF
{
    public class MatureDbContext<TKeyType> : DbContext
        where TKeyType : struct
    {
        protected readonly ILog Log = LogManager.GetLogger<MatureDbContext<TKeyType>>();
        /// <summary>
        /// A public delegate field, not an event; SaveChanges reads it once and invokes that copy.
        /// </summary>
        public EventHandler<ContextSavingEventArgs> OnSaving;

        public MatureDbContext(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {
            // Turning detection off is what selects the mode: the materialization handler,
            // AttachGraph, PrepareForSave and the snapshot refresh all check this flag.
            Configuration.AutoDetectChangesEnabled = false; // явный контроль отслеживания изменений
            ((IObjectContextAdapter)this).ObjectContext.ObjectMaterialized += ObjectContextOnObjectMaterialized;
        }

        /// <summary>
        /// Same setup for a caller-supplied connection; contextOwnsConnection decides whether
        /// disposing the context also disposes the connection.
        /// </summary>
        public MatureDbContext(DbConnection existingConnection, bool contextOwnsConnection)
            : base(existingConnection, contextOwnsConnection)
        {
            Configuration.AutoDetectChangesEnabled = false; // явный контроль отслеживания изменений
            ((IObjectContextAdapter)this).ObjectContext.ObjectMaterialized += ObjectContextOnObjectMaterialized;
        }

        /// <summary>
        /// Enabling detection stops snapshot capture for later queries, makes AttachGraph throw,
        /// and turns PrepareForSave and UpdateOriginalValuesInAttachedEntities into no-ops.
        /// </summary>
        public void SetAutoDetectChangesEnabled(bool enabled)
        {
            Configuration.AutoDetectChangesEnabled = enabled;
        }


        /// <summary>
        /// Вызывает обработчик <see cref="OnSaving"/> со списками добавленных, измененных и удаленных объектов,
        /// затем базовый код SaveChanges.
        /// </summary>
        public override int SaveChanges()
        {
            var handler = OnSaving;
            if (handler != null)
                handler(this, BuildSavingEventArgs());

            return base.SaveChanges();
        }

        private ContextSavingEventArgs BuildSavingEventArgs()
        {
            var result = new ContextSavingEventArgs();
            // States are read straight from the state manager without detecting changes, so in
            // mature mode they are the ones AttachGraph assigned.
            var stateEntries = ((IObjectContextAdapter)this).ObjectContext.ObjectStateManager.GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified).ToList();
            result.AddedObjects = stateEntries.Where(e => e.State == EntityState.Added).Select(e => e.Entity).ToList();
            result.ModifiedObjects = stateEntries.Where(e => e.State == EntityState.Modified).Select(e => e.Entity).ToList();
            result.DeletedObjects = stateEntries.Where(e => e.State == EntityState.Deleted).Select(e => e.Entity).ToList();

            return result;
        }

        public void AttachGraph(IEnumerable<object> entities)
        {
            var entitiesList = entities.ToList();
            if (Configuration.AutoDetectChangesEnabled)
                throw new InvalidOperationException("Unable to work in mode with AutoDetectChanges enabled");

            // Добавляем в контекст все объекты из графа
            foreach (var entity in entitiesList)
            {
                // DbSet.Add marks the entity, and every entity it reaches that is not yet tracked,
                // as Added; the non-generic Set chooses the set by runtime type.
                Set(entity.GetType()).Add(entity);
            }

            // далее помечаем добавленные объекты, которые уже есть в базе, как Unchanged
            var stateEntries  = ((IObjectContextAdapter)this).ObjectContext.ObjectStateManager.GetObjectStateEntries(EntityState.Added).ToList();
            // Only entities reporting IsNew false leave Added; new ones stay Added and will be
            // inserted.
            foreach (var stateEntry in stateEntries)
            {
                var entity = stateEntry.Entity as IEntity<TKeyType>;
                if (entity != null && !entity.IsNew)
                {
                    try
                    {
                        // Changing to Unchanged can throw, for example when another tracked
                        // instance has the same key. The catch logs every Added entry with its
                        // TempId, read by reflection when such a property exists, then rethrows.
                        stateEntry.ChangeState(EntityState.Unchanged);
                    }
                    catch (InvalidOperationException ex)
                    {
                        foreach (var value in stateEntries)
                        {
                            Log.Warn(string.Format("Entity in context: '{0}' TempId: '{1}'", value.Entity,
                               value.Entity.GetType().GetProperties().FirstOrDefault(p => p.Name == "TempId")?.GetValue(value.Entity)));
                        }
                        Log.ErrorFormat("Error marking '{0}' as unchanged", ex, entity);
                        throw;
                    }
                }
            }

            // после помечания применяем обработку графа
            var entries = ColorState();

            // ColorState is a lazy iterator. No state is assigned until this call enumerates it
            // once, and each entry gets its state just before the filter in UpdateModifiedDates
            // reads it.
            UpdateModifiedDates(entries);
        }

        /// <summary>
        /// Обновляет <see cref="IStatefulEntity.OriginalValues"/> у всех отслеживаемых контекстом сущностей
        /// их текущими значениями. Работает только при AutoDetectChanges = false.
        /// </summary>
        public void UpdateOriginalValuesInAttachedEntities()
        {
            if (Configuration.AutoDetectChangesEnabled)
            {
                return;
            }
            // The snapshot is rebuilt from current values, so after a save the saved values become
            // the baseline for the next comparison.
            foreach (var entity in ChangeTracker.Entries<IStatefulEntity>())
            {
                UpdateEntityOriginalValues(entity.Entity, entity.CurrentValues);
            }
        }

        /// <summary>
        /// Detaches all entities, attached to current context.
        /// </summary>
        public void DetachAll()
        {
            ((IObjectContextAdapter)this).ObjectContext.RecreateStateManager();
        }

        public void PrepareForSave(IEnumerable<object> entityList)
        {
            if (!Configuration.AutoDetectChangesEnabled)
            {
                // Recreating the state manager drops every tracked entry without touching the
                // objects, so the graph is attached fresh even if some instances were tracked
                // before.
                DetachAll();
                AttachGraph(entityList);
            }
        }


        private IEnumerable<DbEntityEntry<IEntity<TKeyType>>> ColorState()
        {
            // Only Unchanged and Added entries implementing IEntity<TKeyType> are processed; any
            // other tracked object is neither checked nor stamped. The list is built first, so
            // changing states inside the loop does not disturb the tracker enumeration.
            var modifiedEntries = ChangeTracker.Entries<IEntity<TKeyType>>()
                .Where(a => a.State == EntityState.Unchanged || a.State == EntityState.Added)
                .ToList();

            foreach (var entry in modifiedEntries)
            {
                var state = entry.State;
                var statefulEntity = entry.Entity as IStatefulEntity;
                var datedEntity = entry.Entity as IHasDeletedDate;

                if (statefulEntity == null)
                {
                    // Because this runs inside the iterator, the exception surfaces during
                    // UpdateModifiedDates, after earlier entries have already received their
                    // states.
                    throw new ArgumentException("All attachable entities must implement IStatefulEntity interface");
                }
                if (statefulEntity.IsDeleted)
                {
                    if (datedEntity == null)
                    {
                        // Hard delete: a new entity that was never stored is just detached, while
                        // a stored one is deleted.
                        state = entry.Entity.IsNew ? EntityState.Detached : EntityState.Deleted;
                    }
                    else if (!datedEntity.DeletedDate.HasValue)
                    {
                        // Soft delete: the first time, DeletedDate is stamped and the row updated.
                        // If a date is already set, the state is left as is and only real
                        // differences are flagged below.
                        datedEntity.DeletedDate = DateTime.Now;
                        state = EntityState.Modified;
                    }
                }
                else if (statefulEntity.OriginalValues == null)
                {
                    // With no snapshot there is nothing to compare, so a stored entity is updated
                    // in full, because setting Modified flags every property.
                    state = entry.Entity.IsNew ? EntityState.Added : EntityState.Modified;
                }
                else if (statefulEntity.IsDeleted)
                {
                    state = EntityState.Deleted;
                }

                entry.State = state;
                // Only entries still Unchanged are compared per property; flagging any property
                // moves the entry to Modified, which UpdateModifiedDates then picks up.
                if (state == EntityState.Unchanged)
                    DetectPropertyChanges(entry, statefulEntity.OriginalValues);

                yield return entry;
            }
        }

        /// <summary>
        /// Метод явного определения IsModified флагов у полей объекта. Использует внутренний словарь вместо
        /// ConstructEntityFromRecord, чтоб уменьшить расход памяти.
        /// </summary>
        private void DetectPropertyChanges(DbEntityEntry<IEntity<TKeyType>> entry, Dictionary<string, object> storedOriginalValues)
        {
            // Current values include complex properties as nested DbPropertyValues, which
            // UpdatePropertyEntry compares against the nested dictionaries of the snapshot.
            var properties = entry.CurrentValues;
            foreach (var name in properties.PropertyNames)
            {
                var propertyEntry = entry.Property(name);
                var value = properties[name];

                object storedValue;
                // если у нас нет original values для данного поля (которые хранятся в stateful интерфейсе и заполняются при загрузке),
                // то поле помечается как измененное
                if (storedOriginalValues == null || !storedOriginalValues.TryGetValue(name, out storedValue))
                {
                    propertyEntry.IsModified = true;
                }
                else
                {
                    UpdatePropertyEntry(propertyEntry, storedValue, value);
                }
            }
        }

        private void UpdatePropertyEntry(DbPropertyEntry propertyEntry, object storedValue, object currentValue, string propName = null)
        {
            var nestedEntryValues = currentValue as DbPropertyValues;
            // nested values behavior
            if (nestedEntryValues != null)
            {
                // BuildOriginalValues stores complex values as nested dictionaries, so the
                // snapshot entry has this shape.
                var nestedStoredValues = (Dictionary<string, object>)storedValue;
                
                foreach (var name in nestedEntryValues.PropertyNames)
                {
                    var value = nestedEntryValues[name];
                    object storedNestedValue;
                    if (!nestedStoredValues.TryGetValue(name, out storedNestedValue))
                    {
                        // A nested member missing from the snapshot flags the whole complex
                        // property.
                        propertyEntry.IsModified = true;
                        break;
                    }
                    // The nested name lets UpdateOriginalValue write into the complex original
                    // object. Example: stored Address {Zip: 1, No: 2}, current {Zip: 1, No: 3}.
                    // Zip is equal, so the flag is false; No differs, so the flag is true, the
                    // original No is set to 2 and the loop stops.
                    UpdatePropertyEntry(propertyEntry, storedNestedValue, value, name);
                    // если мы выяснили, что вложенный объект модифицирован, то нет необходимости обрабатывать остальное
                    if (propertyEntry.IsModified)
                        break;

                }
            }
            else
            {
                // When values differ, the snapshot value is written back as the original, so the
                // update compares against what was loaded rather than what the context last saw.
                var isModified = !EntityValueEquals(storedValue, currentValue);
                propertyEntry.IsModified = isModified;

                if (isModified)
                {
                    UpdateOriginalValue(propertyEntry, storedValue, propName);
                }
            }
        }

        private void UpdateModifiedDates(IEnumerable<DbEntityEntry<IEntity<TKeyType>>> processedEntries)
        {
            // One timestamp for the whole batch, so every entry saved together gets the same
            // ModifiedDate and CreatedDate.
            var actionTime = DateTime.Now;

            foreach (var entry in processedEntries.Where(e => (e.State == EntityState.Modified || e.State == EntityState.Added)))
            {
                var entity = entry.Entity;
                // Without a principal implementing IUserIdentifiedPrincipal<TKeyType>, user ids
                // are left alone and only dates are set.
                var principal = Thread.CurrentPrincipal as IUserIdentifiedPrincipal<TKeyType>;

                var hasModDate = entity as IHasModifiedDate;
                if (hasModDate != null)
                {
                    if (entry.State == EntityState.Modified)
                    {
                        var prop = entry.Property("ModifiedDate");
                        // With detection off, the column is flagged and its old value kept as
                        // original before the new time is assigned. The same is done for
                        // ModifiedUserId below.
                        prop.IsModified = !Equals(hasModDate.ModifiedDate, actionTime);
                        prop.OriginalValue = hasModDate.ModifiedDate;
                    }
                    hasModDate.ModifiedDate = actionTime;
                }

                var hasModUser = entity as IHasModifiedUser<TKeyType>;
                if (hasModUser != null && principal != null)
                {
                    if (entry.State == EntityState.Modified)
                    {
                        var prop = entry.Property("ModifiedUserId");
                        prop.IsModified = !Equals(hasModUser.ModifiedUserId, principal.UserId);
                        prop.OriginalValue = hasModUser.ModifiedUserId;
                    }
                    hasModUser.SetModifiedUserId(principal.UserId);
                }

                if (entry.State == EntityState.Added)
                {
                    var createdBy = entity as IHasCreatedUser<TKeyType>;
                    if (createdBy != null && principal != null)
                    {
                        createdBy.CreatedDate = actionTime;
                        // A CreatedUserId preset by the caller is kept, but CreatedDate is always
                        // overwritten with the batch time.
                        if (!createdBy.CreatedUserId.HasValue)
                            createdBy.CreatedUserId = principal.UserId;
                    }
                    else
                    {
                        // This branch is also reached when an entity has created-user fields but
                        // no principal exists, so it still gets CreatedDate if it implements
                        // IHasCreatedDate.
                        var hasCreatedDate = entity as IHasCreatedDate;
                        if (hasCreatedDate != null)
                        {
                            hasCreatedDate.CreatedDate = actionTime;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Подсовывает движку данной сессии фейковую OriginalValue: OriginalValues хранится в 
        /// IStatefulEntity в виде Dictionary, но движок ждет что у нас OriginalValues хранит
        /// DbPropertyValues
        /// </summary>
        private void UpdateOriginalValue(DbPropertyEntry propertyEntry, object storedValue, string propName = null)
        {
            // An empty name means a scalar property, whose original value is replaced directly.
            if (string.IsNullOrEmpty(propName))
            {
                propertyEntry.OriginalValue = storedValue;
                return;
            }
            if (propertyEntry.OriginalValue != null)
            {
                // For a complex property, the named member is set by reflection on its original
                // object; when there is no original object, nothing is written.
                propertyEntry.OriginalValue.GetType().GetProperty(propName).SetValue(propertyEntry.OriginalValue, storedValue);
            }
            
        }

        private bool EntityValueEquals(object val1, object val2)
        {
            // Equals on arrays compares references, so byte arrays are compared element by
            // element: two distinct arrays {1, 2} count as equal, and a byte array against null or
            // another type counts as different.
            var bytes = val1 as byte[];
            if (bytes != null)
            {
                var bytes2 = val2 as byte[];
                if (bytes2 == null)
                    return false;
                return bytes.SequenceEqual(bytes2);
            }
            // Two nulls count as equal here, and boxed values use their own type's equality.
            return Equals(val1, val2);
        }


        /// <summary>
        /// Обработчик создания сущностей из запросов Linq
        /// </summary>
        protected void ObjectContextOnObjectMaterialized(object sender, ObjectMaterializedEventArgs objectMaterializedEventArgs)
        {
            // In automatic mode no dictionary snapshot is built.
            if (Configuration.AutoDetectChangesEnabled) // обрабатывается лишь в режиме mature
                return;

            var entity = objectMaterializedEventArgs.Entity as IStatefulEntity;
            if (entity != null)
            {
                var entry = Entry(entity);
                // получили объект из базы -> фиксируем его исходные значения
                if (entry.State != EntityState.Detached)
                {
                    // Entities read without tracking are Detached and get no snapshot; tracked
                    // ones store the values just loaded, which ColorState later compares against.
                    entity.OriginalValues = BuildOriginalValues(entry.OriginalValues);
                }
            }
        }

        private static Dictionary<string, object> BuildOriginalValues(DbPropertyValues originalValues)
        {
            // Complex values become nested dictionaries, for example {Id: 5, Address: {Zip: 1}},
            // the shape UpdatePropertyEntry casts back to.
            var result = new Dictionary<string, object>();
            foreach (var name in originalValues.PropertyNames)
            {
                var origValue = originalValues[name];
                var nestedOrigValues = origValue as DbPropertyValues;
                if (nestedOrigValues != null)
                    result[name] = BuildOriginalValues(nestedOrigValues);
                else
                    result[name] = origValue;
            }
            return result;
        }

       

        /// <summary>
        /// build original values snapshot as dictionary
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="currentValues"></param>
        private void UpdateEntityOriginalValues(IStatefulEntity entity, DbPropertyValues currentValues)
        {
            // Building from current values means the entity counts as unchanged until a property
            // differs from them again.
            entity.OriginalValues = BuildOriginalValues(currentValues);           
        }
    }
}
