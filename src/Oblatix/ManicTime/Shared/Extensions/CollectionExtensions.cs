namespace Oblatix.ManicTime.Shared.Extensions;

public static class CollectionExtensions
{
    /// <summary>
    /// Removes the first occurrence of each of the items from the list.
    /// </summary>
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            list.Remove(item);
        }
    }
}
