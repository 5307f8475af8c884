/*
 * Adds an optional creating user ID, of value type T, to the created date.
 */
using System;

namespace Jalbebex.Common.EF
{
	public interface IHasCreatedUser<T> : IHasCreatedDate where T:struct
	{
		Nullable<T> CreatedUserId { get; set; }
	}
}
