using System.Collections.Generic;

/// <summary>
/// A weighted draw: each item holds tickets, and GetNext picks an item with a chance in proportion
/// to its tickets, drawing from the given random stream. Drawn items stay in until their tickets
/// are removed.
/// </summary>
public sealed class LotteryBucket<T>
{
    private readonly RngId rngId;
    private readonly List<T> items = new List<T>();
    private readonly List<int> tickets = new List<int>();
    private int totalTickets;

    public LotteryBucket(RngId rngId)
    {
        this.rngId = rngId;
    }

    /// <summary>
    /// Gives the item more tickets; a count of zero or less gives none.
    /// </summary>
    public void AddTickets(T item, int count)
    {
        if (count <= 0)
        {
            return;
        }
        int index = items.IndexOf(item);
        if (index < 0)
        {
            items.Add(item);
            tickets.Add(count);
        }
        else
        {
            tickets[index] += count;
        }
        totalTickets += count;
    }

    /// <summary>
    /// Takes out the item and all its tickets.
    /// </summary>
    public void RemoveTickets(T item)
    {
        int index = items.IndexOf(item);
        if (index < 0)
        {
            return;
        }
        totalTickets -= tickets[index];
        items.RemoveAt(index);
        tickets.RemoveAt(index);
    }

    public bool IsEmpty() => totalTickets <= 0;

    /// <summary>
    /// An item picked by its tickets; default when the bucket is empty.
    /// </summary>
    public T GetNext()
    {
        if (IsEmpty())
        {
            return default;
        }
        int ticket = RandomManager.Range(0, totalTickets, rngId);
        for (int i = 0; i < items.Count; i++)
        {
            if (ticket < tickets[i])
            {
                return items[i];
            }
            ticket -= tickets[i];
        }
        return items[items.Count - 1];
    }
}
