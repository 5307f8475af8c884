/*
 * Value key for one entity row, used to find duplicate instances in a graph. Two keys are equal
 * when id, runtime type and, for unsaved entities, TempId all match.
 */
using System;

namespace Jalbebex.Common.EF.Helpers
{
    /// <summary>
    /// Структура для хранения данных о паре "сущность — идентификатор"
    /// </summary>
    public struct EntityId<T>  where T : struct
    {
        private readonly T _id;
        private readonly Guid? _tempId;
        private readonly Type _type;

        public EntityId(IEntity<T> entity)
            : this()
        {
            _id = entity.Id;
            _type = entity.GetType();
            // TempId is kept only while the id still has its default, so two unsaved entities of
            // one type with id 0 stay apart by TempId, while saved ones compare by id and type
            // alone.
            if (_id.Equals(default(T)))
                _tempId = entity.TempId;
        }

        public bool Equals(EntityId<T> other)
        {
            return _id.Equals(other._id) && _tempId.Equals(other._tempId) && _type == other._type;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is EntityId<T> && Equals((EntityId<T>)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = _id.GetHashCode();
                if (_tempId != null) hashCode = (hashCode * 397)^_tempId.GetHashCode();
                hashCode = (hashCode * 397) ^ (_type != null ? _type.GetHashCode() : 0);
                return hashCode;
            }
        }

        public override string ToString()
        {
            return String.Format("{0}: {1} ({2})", _type, _id, _tempId);
        }
    }
}
