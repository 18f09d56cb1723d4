namespace TalvoVia;

/// <summary>List upkeep for a room's instances.</summary>
internal static class InstanceBookkeeping
{
    /// <summary>Drops the instances marked for deletion from all three room lists.</summary>
    public static void RemoveMarked(SortedList<long, GameObject> byCreation, List<GameObject> byDepth, List<GameObject> withCollision)
    {
        for (var index = byCreation.Count - 1; index >= 0; index--)
        {
            if (byCreation.Values[index].IsMarkedToBeDeleted)
            {
                byCreation.RemoveAt(index);
            }
        }

        byDepth.RemoveAll(instance => instance.IsMarkedToBeDeleted);
        withCollision.RemoveAll(instance => instance.IsMarkedToBeDeleted);
    }

    /// <summary>Sorts by depth, deepest first; equal depths keep their order (creation order).</summary>
    public static void ResortByDepthDescending(List<GameObject> byDepth)
    {
        var sorted = byDepth.OrderByDescending(instance => instance.Depth).ThenBy(instance => instance.InstanceId).ToArray();
        byDepth.Clear();
        byDepth.AddRange(sorted);
    }
}
