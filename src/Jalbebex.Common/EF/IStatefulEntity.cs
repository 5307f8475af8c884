/*
 * Combines an entity and a deleted flag with a settable map of original values keyed by name.
 */
using System.Collections.Generic;

namespace Jalbebex.Common.EF
{
	public interface IStatefulEntity : IEntity, IHasDeletedFlag
	{
		Dictionary<string, object> OriginalValues { get; set; }
	}
}
