/*
 * Carries the objects added, modified and deleted in one save, and turns them into a readable log
 * text. ToString groups each collection by runtime type name and prints each type with its count,
 * then every object's own ToString on its own indented line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Jalbebex.Common.EF;

namespace Jalbebex.Common.EF.Events
{
	public class ContextSavingEventArgs : EventArgs
	{
		public ICollection<object> AddedObjects { get; set; }
		public ICollection<object> ModifiedObjects { get; set; }
		public ICollection<object> DeletedObjects { get; set; }

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.AppendLine("Context saving ---------------------");
			// Any() throws on a null collection, so all three properties must be set before
			// ToString is called; an empty collection just leaves its section out.
			if(AddedObjects.Any())
				sb.AppendLine("\tAdded: \n" + string.Join("\n", AddedObjects.GroupBy(a => a.GetType().Name).Select(g => string.Format("\t\t{0}: \t{1}\n\t\t\t{2}", g.Key, g.Count(), GetEntitiesList(g)))));
			if (ModifiedObjects.Any())
				sb.AppendLine("\tModified: \n" + string.Join("\n", ModifiedObjects.GroupBy(a => a.GetType().Name).Select(g => string.Format("\t\t{0}: \t{1}\n\t\t\t{2}", g.Key, g.Count(), GetEntitiesList(g)))));
			if (DeletedObjects.Any())
				sb.AppendLine("\tDeleted: \n" + string.Join("\n", DeletedObjects.GroupBy(a => a.GetType().Name).Select(g => string.Format("\t\t{0}: \t{1}\n\t\t\t{2}", g.Key, g.Count(), GetEntitiesList(g)))));
			return sb.ToString();
		}

		private string GetEntitiesList(IGrouping<string, object> objects)
		{
			return string.Join("\n\t\t\t", objects);
		}

	}
}
