using System;
using System.Collections.Generic;

namespace Jalbebex.Common.EF.Helpers
{
    /// <summary>
    /// Class for Grafduplicateanalyzer.
    /// </summary>
    public class GrafEntityDictionary : Dictionary<EntityId<long>, List<Tuple<string, IEntity>>>
    {
    }
}
