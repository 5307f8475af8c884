/*
 * Adds a modifying user ID to the modified date. The ID is read-only here and set only through
 * SetModifiedUserId.
 */
using System;

namespace Jalbebex.Common.EF
{
	public interface IHasModifiedUser<T> : IHasModifiedDate where T:struct
	{
		Nullable<T> ModifiedUserId { get; }
		void SetModifiedUserId(T userId);
	}
}
