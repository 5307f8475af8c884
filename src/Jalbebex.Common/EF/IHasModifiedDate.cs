/*
 * Lets an entity expose a modification date that can be read and set.
 */
using System;

namespace Jalbebex.Common.EF
{
	public interface IHasModifiedDate
	{
		DateTime ModifiedDate { get; set; }
	}
}
