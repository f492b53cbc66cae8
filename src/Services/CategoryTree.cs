using WebApplication6.Shop.Domain;

namespace WebApplication6.Shop.Services;

// Pure helpers over an in-memory category set — no EF, no IO. Used to roll child-category
// counts up into their ancestors.
public static class CategoryTree
{
    // Builds a ParentId -> child Ids lookup over every node that has a parent.
    public static ILookup<int, int> ChildrenOf(IEnumerable<Category> categories) =>
        categories
            .Where(c => c.ParentId.HasValue)
            .ToLookup(c => c.ParentId!.Value, c => c.Id);

    // Returns rootId plus every transitive descendant's Id. Iterative (own stack, not recursion)
    // so a pathologically deep category chain can't blow the request thread's stack.
    public static HashSet<int> SubtreeOf(int rootId, ILookup<int, int> children)
    {
        // The result set doubles as the visited guard — only newly-added ids are pushed, so a
        // parent cycle can't cause infinite growth on the stack.
        var subtree = new HashSet<int> { rootId };
        // The result set doubles as the visited guard, so each id is expanded at most once even if
        // a child appears under several parents.
        var stack = new Stack<int>();
        stack.Push(rootId);
        while (stack.TryPop(out var id))
        {
            // The lookup returns an empty sequence for an id with no children, so leaves need no
            // key check.
            foreach (var childId in children[id])
            {
                if (subtree.Add(childId))
                {
                    stack.Push(childId);
                }
            }
        }
        // For instance, children {1: [2, 3], 2: [4]} gives SubtreeOf(1) = {1, 2, 3, 4} and
        // SubtreeOf(4) = {4}.
        return subtree;
    }

    // Sums each subtree member's own (direct) count; ids without an entry count as zero.
    public static int CountIn(IEnumerable<int> subtree, IReadOnlyDictionary<int, int> directCounts) =>
        subtree.Sum(id => directCounts.GetValueOrDefault(id));
}
