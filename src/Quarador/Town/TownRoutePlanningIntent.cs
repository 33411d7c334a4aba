/*
 * Uses sequence numbers to tell whether the server's route planning still belongs to the player's
 * latest action. Cancelling commands raise LatestSequence, route errors record FinishedSequence,
 * and Pending compares a player state against both.
 */
using UnityEngine;

namespace Quarador.Town;

/// <summary>Tracks whether a route is still being planned by the server for the current interaction.</summary>
public sealed class TownRoutePlanningIntent
{
    public int LatestSequence { get; private set; }
    public int FinishedSequence { get; private set; }

    public static bool Cancels(string type) =>
        type is "move" or "stop" or "stop_movement" or "turn"
        or "attack" or "cast" or "cancel_attack" or "combat_mode"
        or "travel" or "recover" or "logout" or "use_rune" or "piercing_shot";

    public void Sent(string type, int sequence)
    {
        if (Cancels(type)) CancelAt(sequence);
    }

    public void CancelAt(int sequence) => LatestSequence = Mathf.Max(LatestSequence, sequence);

    public void Reset() => LatestSequence = FinishedSequence = 0;

    public bool Pending(TownPrototype.TownPlayerState state) =>
        state != null && state.route_pending
        && state.route_seq >= LatestSequence && state.route_seq > FinishedSequence;

    public bool Error(string code, int sequence)
    {
        if (sequence <= 0 || code is not ("invalid_destination" or "route_too_complex" or "route_changed"))
            return false;
        // Example: with LatestSequence 7, an error at 6 returns true. An error at 7 records
        // FinishedSequence 7 and returns false, and a repeat at 7 then returns true.
        if (sequence < LatestSequence || sequence <= FinishedSequence)
            return true;
        FinishedSequence = sequence;
        return false;
    }
}
