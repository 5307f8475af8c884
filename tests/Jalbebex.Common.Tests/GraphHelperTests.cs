/*
 * Tests for the graph helpers over a small Node graph with a cycle and a shared node: visiting
 * order and paths, enumeration by type, and detection of two objects standing for one entity. Node
 * implements only IEntity<long>, and EqualNode adds Id-based Equals so the reference checker has
 * equal but distinct instances to find.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Jalbebex.Common.EF;
using Jalbebex.Common.EF.Helpers;
using Xunit;

namespace Jalbebex.Common.Tests
{
    public class Node : IEntity<long>
    {
        public long Id { get; set; }
        public Guid? TempId { get; set; }
        public bool IsNew { get { return Id == 0; } }
        public Node Ref { get; set; }
        public List<Node> Children { get; set; } = new List<Node>();
        /// <summary>
        /// Not mapped; the reference checker test expects this property to be skipped.
        /// </summary>
        [NotMapped]
        public Node Hidden { get; set; }

        public bool EqualsById(IEntity<long> entity) { return entity != null && entity.Id == Id; }
        public IEntity<long> Clone() { return (IEntity<long>)MemberwiseClone(); }
        public override string ToString() { return "Node#" + Id; }
    }

    // equal by Id, as entities that override Equals are
    public class EqualNode : Node
    {
        public override bool Equals(object obj) { return obj is EqualNode n && n.Id == Id; }
        public override int GetHashCode() { return Id.GetHashCode(); }
    }

    public class GraphHelperTests
    {
        // root -> Ref a, Children [b, c]; a.Ref -> root (a cycle); d is reached twice, by b.Ref and c.Children
        private static Node BuildGraph(out Node a, out Node b, out Node c, out Node d)
        {
            var root = new Node { Id = 1 };
            a = new Node { Id = 2, Ref = root };
            d = new Node { Id = 5 };
            b = new Node { Id = 3, Ref = d };
            c = new Node { Id = 4, Children = { d } };
            root.Ref = a;
            root.Children.AddRange(new[] { b, c });
            return root;
        }

        [Fact]
        public void EntityGraphVisitor_ReachesEachEntityOnceWithPathAndParent()
        {
            var root = BuildGraph(out var a, out var b, out var c, out var d);
            var seen = new List<Tuple<string, IEntity, object>>();
            // Depth-first, Ref before Children; root reached again through a.Ref and d reached
            // again through c.Children are not reported a second time, and each call gets its path
            // and parent.
            new EntityGraphVisitor(root).Visit<IEntity>((path, e, parent) => seen.Add(Tuple.Create(path, e, parent)));

            Assert.Equal(new[]
            {
                Tuple.Create("ROOT", (IEntity)root, (object)null),
                Tuple.Create("ROOT.Ref", (IEntity)a, (object)root),
                Tuple.Create("ROOT.Children[0]", (IEntity)b, (object)root),
                Tuple.Create("ROOT.Children[0].Ref", (IEntity)d, (object)b),
                Tuple.Create("ROOT.Children[1]", (IEntity)c, (object)root),
            }, seen);

            var fromList = new List<string>();
            // With a list as root, paths start with indexes; c is reported but its child d,
            // already reached through b, is not.
            new EntityGraphVisitor(new List<Node> { b, c }).Visit<IEntity>((path, e, parent) => fromList.Add(path));
            Assert.Equal(new[] { "ROOT[0]", "ROOT[0].Ref", "ROOT[1]" }, fromList);
        }

        [Fact]
        public void FastGraphVisitor_FindsEveryObjectOfTheType()
        {
            var root = BuildGraph(out var a, out var b, out var c, out var d);
            // Sorted by Id because the enumeration order is not asserted.
            var all = new[] { root, a, b, c, d }.OrderBy(n => n.Id);

            Assert.Equal(all, root.EnumerateGraph<Node>().OrderBy(n => n.Id));
            Assert.Equal(all, new List<Node> { root }.EnumerateGraph<IEntity, Node>().OrderBy(n => n.Id));

            var withParents = root.EnumerateGraphWithParents<IEntity, Node>().ToList();
            // Distinct because d appears once per parent, paired with b and with c; root's parent
            // is null.
            Assert.Equal(all, withParents.Select(p => p.Value).Distinct().OrderBy(n => n.Id));
            Assert.Contains(withParents, p => p.Value == d && p.Key == b);
            Assert.Contains(withParents, p => p.Value == root && p.Key == null);
        }

        [Fact]
        public void AnalyzeObjectGraphForDuplicates_ThrowsForTwoInstancesOfOneEntity()
        {
            var root = BuildGraph(out var a, out var b, out var c, out var d);
            // A second object with Id 5 beside d: both paths are named, with ROOT[0] standing for
            // the array passed in.
            c.Ref = new Node { Id = 5 };

            var ex = Assert.Throws<ApplicationException>(() => GrafDuplicateAnalyzer.AnalyzeObjectGraphForDuplicates(new[] { root }));
            Assert.Contains("ROOT[0].Children[0].Ref", ex.Message);
            Assert.Contains("ROOT[0].Children[1].Ref", ex.Message);
        }

        [Fact]
        public void AnalyzeObjectGraphForDuplicates_AcceptsSharedInstanceAndNewEntitiesWithOwnTempId()
        {
            var root = BuildGraph(out var a, out var b, out var c, out var d);
            // Two new nodes both have Id 0 but distinct TempIds, so they count as different
            // entities; d, one shared instance reached twice, is also accepted.
            root.Children.Add(new Node { TempId = Guid.NewGuid() });
            root.Children.Add(new Node { TempId = Guid.NewGuid() });

            GrafDuplicateAnalyzer.AnalyzeObjectGraphForDuplicates(new[] { root });
        }

        [Fact]
        public void ReferenceChecker_ThrowsForEqualInstancesAndSkipsNotMapped()
        {
            var root = new EqualNode { Id = 1, Hidden = new EqualNode { Id = 1 } };
            // Hidden equals root under Equals but is not mapped, so no error.
            new ReferenceChecker(root).Check();

            root.Children.Add(new EqualNode { Id = 2 });
            // Two distinct EqualNode objects with Id 2, one in Children and one in Ref, make Check
            // throw and name both paths.
            root.Ref = new EqualNode { Id = 2 };
            var ex = Assert.Throws<InvalidOperationException>(() => new ReferenceChecker(new[] { root }).Check());
            Assert.Contains("Node#1[0].Ref", ex.Message);
            Assert.Contains("Node#1[0].Children[0]", ex.Message);
        }
    }
}
