/*
 * Narrows the base visitor's reflection walk to properties typed as IEntity and to collections of
 * IEntity, so only entity navigations are followed.
 */
using System;
using System.Collections.Generic;

namespace Jalbebex.Common.EF.Helpers
{
    public class EntityGraphVisitor : ObjectGraphVisitor
    {
        public EntityGraphVisitor(object root)
            : base(root)
        {
        }

        protected override Type GetCollectionType()
        {
            return typeof (IEnumerable<IEntity>);
        }
        protected override Type GetPropertyType()
        {
            return typeof(IEntity);
        }
    }
}
