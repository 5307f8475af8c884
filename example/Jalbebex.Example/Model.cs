/*
 * Shop model: a long-keyed base holding in-memory save state, a customer with user stamps and a
 * soft-delete date, an embedded address, and orders linked by customer id. The tests show
 * PrepareForSave using IsNew, OriginalValues and IsDeleted to choose inserts, changed columns and
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Jalbebex.Common.EF;

namespace Jalbebex.Example
{
    public abstract class Entity : IEntity<long>, IStatefulEntity
    {
        public long Id { get; set; }
        [NotMapped]
        public Guid? TempId { get; set; }
        /// <summary>
        /// Id 0 means not yet inserted; once saved, the entity holds the database key and this
        /// turns false.
        /// </summary>
        public bool IsNew { get { return Id == 0; } }
        [NotMapped]
        public Dictionary<string, object> OriginalValues { get; set; }
        [NotMapped]
        public bool IsDeleted { get; set; }

        public bool EqualsById(IEntity<long> entity)
        {
            // Requires the same runtime type, so a Customer and an Order that both have Id 5 are
            // not equal.
            return entity != null && entity.GetType() == GetType() && entity.Id == Id;
        }

        public IEntity<long> Clone()
        {
            // MemberwiseClone is shallow, so the clone shares Address and the Orders list with the
            // original.
            return (IEntity<long>)MemberwiseClone();
        }

        public override string ToString()
        {
            return GetType().Name + "#" + Id;
        }
    }

    // Deleting a customer is a soft delete: it has a DeletedDate.
    public class Customer : Entity, IHasCreatedUser<long>, IHasModifiedUser<long>, IHasDeletedDate
    {
        public string Name { get; set; }
        public Address Address { get; set; } = new Address();
        public DateTime CreatedDate { get; set; }
        public long? CreatedUserId { get; set; }
        public DateTime ModifiedDate { get; set; }
        public long? ModifiedUserId { get; private set; }
        public DateTime? DeletedDate { get; set; }
        public List<Order> Orders { get; set; } = new List<Order>();

        public void SetModifiedUserId(long userId)
        {
            ModifiedUserId = userId;
        }
    }

    /// <summary>
    /// Stored inside the Customers row as the Address_City and Address_Street columns, which the
    /// tests read.
    /// </summary>
    [ComplexType]
    public class Address
    {
        public string City { get; set; }
        public string Street { get; set; }
    }

    // Deleting an order removes its row: it has no DeletedDate.
    public class Order : Entity, IHasModifiedDate
    {
        public long CustomerId { get; set; }
        public string Product { get; set; }
        public int Quantity { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}
