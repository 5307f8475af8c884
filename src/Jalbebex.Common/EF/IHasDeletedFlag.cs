/*
 * Exposes a settable flag that marks an entity as deleted.
 */
namespace Jalbebex.Common.EF
{
	public interface IHasDeletedFlag
	{
		bool IsDeleted { get; set; }
	}
}
