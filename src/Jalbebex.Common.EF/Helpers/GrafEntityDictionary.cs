using System;
using System.Collections.Generic;

namespace Jalbebex.Common.EF.Helpers
{
    /// <summary>
    /// Paths at which each entity of a graph is found, by entity id; used by <see cref="GrafDuplicateAnalyzer"/>.
    /// </summary>
    public class GrafEntityDictionary : Dictionary<EntityId<long>, List<Tuple<string, IEntity>>>
    {
    }
}
