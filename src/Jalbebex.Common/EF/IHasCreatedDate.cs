/*
 * Lets an entity expose a creation date that can be read and set.
 */
using System;

namespace Jalbebex.Common.EF
{
	public interface IHasCreatedDate
	{
		DateTime CreatedDate { get; set; }
	}
}
