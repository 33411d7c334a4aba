/*
 * Merges town packets until they are taken. Only the packet with the highest tick is kept, and
 * events from each accepted packet collect by id, with later copies replacing earlier ones. Take
 * returns that packet with the events in ascending id order and empties the batch.
 */
using System.Collections.Generic;

namespace Quarador.Town;

/// <summary>Retains every event while keeping only the newest snapshot until it is taken.</summary>
public sealed class TownSnapshotBatch
{
    private TownPrototype.TownPacket latest;
    private readonly SortedDictionary<int, TownPrototype.TownEvent> events = new();

    public bool HasSnapshot => latest != null;

    public bool CanAppend(TownPrototype.TownPacket packet) =>
        latest == null || latest.map_id == packet.map_id;

    public void Append(TownPrototype.TownPacket packet)
    {
        // A stale or repeated tick is dropped together with its events.
        if (latest != null && packet.tick <= latest.tick) return;
        latest = packet;
        if (packet.events != null)
            foreach (var item in packet.events)
                if (item != null) events[item.id] = item;
    }

    public TownPrototype.TownPacket Take()
    {
        if (latest == null) return null;
        var packet = latest;
        var merged = new List<TownPrototype.TownEvent>(events.Values);
        packet.events = merged.ToArray();
        latest = null;
        events.Clear();
        return packet;
    }
}
