/*
 * Named principal with no roles that carries a numeric user id; the tests show saves stamping it
 * into user columns.
 */
using System.Security.Principal;
using Jalbebex.Common.EF;

namespace Jalbebex.Example
{
    public class ExamplePrincipal : GenericPrincipal, IUserIdentifiedPrincipal<long>
    {
        public ExamplePrincipal(long userId, string name)
            : base(new GenericIdentity(name), new string[0])
        {
            UserId = userId;
        }

        public long UserId { get; private set; }
    }
}
