/*
 * Exposes a nullable deletion date that an entity can read and set.
 */
using System;

namespace Jalbebex.Common.EF
{
	public interface IHasDeletedDate
	{
		DateTime? DeletedDate { get; set; }
	}
}
