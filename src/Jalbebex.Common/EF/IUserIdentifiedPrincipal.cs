/*
 * Adds a user ID of type T to a principal; the interface is covariant in T.
 */
using System.Security.Principal;

namespace Jalbebex.Common.EF
{
	public interface IUserIdentifiedPrincipal<out T> : IPrincipal
	{
		T UserId { get; }
	}
}
