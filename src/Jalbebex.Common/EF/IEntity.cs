/*
 * Defines a marker interface for entities, plus a variant with an ID, temporary ID, new-state and
 * cloning.
 */
using System;

namespace Jalbebex.Common.EF
{
	public interface IEntity
	{

	}

	public interface IEntity<TId> : IEntity
	{
		TId Id { get; set; }
		Guid? TempId { get; set; }
		bool IsNew { get; }

		bool EqualsById(IEntity<TId> entity);
		IEntity<TId> Clone();
	}
}
