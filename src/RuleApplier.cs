using System.Collections.Generic;
using ProjectM;
using Unity.Entities;
using UnityEngine;

namespace PinVentory;

// Moves items and keeps the state.
internal static class RuleApplier
{
    /// <summary>
    /// Per run the budget is Rules.Count * 2 + 64. Example: 3 rules give 70 moves.
    /// </summary>
    const int MaxBagMoves = 64; // extra moves for closing the gaps in the bag

    enum State
    {
        Idle,
        WaitingForSort,   // the game's own sort was requested
        WaitingForMove    // one move was sent, confirmation is awaited
    }

    private static State _state = State.Idle;
    private static string _snapshot;
    private static float _deadline;
    private static int _movesLeft;
    private static int _movesDone;
    private static string _lastMoveText;

    // True when the gaps in the bag are closed after the pinned items.
    private static bool _closeGaps;

    // The game's Sort was clicked: wait for the server's sort result, then
    // move the pinned items back and close the gaps.
    internal static void OnSortClicked()
    {
        // While ClientLink.Active is set, the fallback does nothing on Sort.
        if (ClientLink.Active) return;
        if (!RuleStore.Enabled || RuleStore.Rules.Count == 0)
        {
            PinVentoryPlugin.Logger.LogInfo(
                $"Sort ignored: enabled={RuleStore.Enabled}, rules={RuleStore.Rules.Count}.");
            return;
        }

        if (!GameAccess.TryGetInventory(out var world, out _, out var inventory))
        {
            PinVentoryPlugin.Logger.LogWarning("Sort ignored: inventory not available.");
            return;
        }

        // Taken before the sort result arrives, so any later change ends the wait.
        _snapshot = GameAccess.Snapshot(world.EntityManager, inventory);
        // unscaledTime keeps the wait independent of Time.timeScale.
        _deadline = Time.unscaledTime + PinVentoryPlugin.SortWaitSeconds.Value;
        _closeGaps = true;
        _state = State.WaitingForSort;
        PinVentoryPlugin.Logger.LogInfo("Waiting for the sort result.");
    }

    // Applies the rules at once, without closing the gaps.
    internal static void ApplyNow()
    {
        // Drops a pending sort wait and starts at once.
        _state = State.Idle;
        _closeGaps = false;
        Begin();
    }

    internal static void Tick()
    {
        if (_state == State.Idle) return;

        if (!GameAccess.TryGetInventory(out var world, out var _, out var inventory))
        {
            // Losing the inventory ends the run. Nothing resumes later.
            _state = State.Idle;
            return;
        }

        var changed = GameAccess.Snapshot(world.EntityManager, inventory) != _snapshot;
        var timedOut = Time.unscaledTime >= _deadline;

        // After SortWaitSeconds the rules run on whatever the inventory holds.
        if (_state == State.WaitingForSort && (changed || timedOut))
        {
            Begin();
        }
        else if (_state == State.WaitingForMove)
        {
            // Any change counts as confirmation, even one the move did not cause.
            if (changed) NextMove();
            else if (timedOut)
            {
                _state = State.Idle;
                GameAccess.ShowMessage($"[PinVentory] Stopped: the server did not confirm {_lastMoveText}.");
                PinVentoryPlugin.Logger.LogWarning($"Move not confirmed: {_lastMoveText}");
            }
        }
    }

    private static void Begin()
    {
        _movesLeft = RuleStore.Rules.Count * 2 + MaxBagMoves;
        _movesDone = 0;
        NextMove();
    }

    private static void NextMove()
    {
        // Idle unless SendStep below sends a move, so returning without a send ends the run.
        _state = State.Idle;
        if (!GameAccess.TryGetInventory(out var world, out var character, out var inventory))
            return;
        var em = world.EntityManager;
        // Read again for each step, because every confirmed move changes it.
        var buffer = em.GetBuffer<InventoryBuffer>(inventory, true);

        // Which slots already hold the right item.
        var correct = new HashSet<int>();
        foreach (var pin in RuleStore.Rules)
        {
            int i = pin.Slot - 1;
            if (i >= 0 && i < buffer.Length && buffer[i].Amount > 0
                && buffer[i].ItemType.GuidHash == pin.ItemGuid)
            {
                correct.Add(i);
            }
        }

        // Next item to put down: a rule slot that is not correct receives
        // the item of whichever slot holds it now.
        foreach (var pin in RuleStore.Rules)
        {
            int target = pin.Slot - 1;
            // Pins outside the buffer are skipped, for example slot 40 in a shorter inventory.
            if (target < 0 || target >= buffer.Length || correct.Contains(target))
                continue;

            // The first matching slot in index order wins, so the hotbar is searched before the
            // bag.
            for (int source = 0; source < buffer.Length; source++)
            {
                if (correct.Contains(source) || buffer[source].Amount <= 0
                    || buffer[source].ItemType.GuidHash != pin.ItemGuid)
                    continue;
                SendStep(world, character, inventory, source, target, $"'{pin.Name}' to slot {pin.Slot}");
                // One move per step. The next is chosen only after the change is seen.
                return;
            }
        }

        // Gaps are closed only after no pin has a move left.
        if (_closeGaps && TryCloseNextGap(world, character, inventory, buffer, correct))
            return;

        PinVentoryPlugin.Logger.LogInfo($"Done with {_movesDone} move(s).");
    }

    // Moves the first item behind the first free bag slot into that slot;
    // slots that already hold their pinned item are left alone.
    private static bool TryCloseNextGap(World world, Entity character, Entity inventory,
        DynamicBuffer<InventoryBuffer> buffer, HashSet<int> locked)
    {
        int gap = -1;
        // Starts at the bag, so empty hotbar slots are never filled.
        for (int i = GameAccess.FirstBagIndex; i < buffer.Length; i++)
        {
            if (!locked.Contains(i) && buffer[i].Amount <= 0) { gap = i; break; }
        }
        if (gap < 0) return false;

        // Example: index 8 is empty, 9 is locked, 10 holds an item. The item moves from 10 to 8,
        // shown as slot 9.
        for (int source = gap + 1; source < buffer.Length; source++)
        {
            if (locked.Contains(source) || buffer[source].Amount <= 0) continue;
            SendStep(world, character, inventory, source, gap, $"an item to slot {gap + 1}");
            return true;
        }
        return false;
    }

    private static void SendStep(World world, Entity character, Entity inventory,
        int source, int target, string description)
    {
        // With the budget used up, the state stays Idle and the run ends.
        if (_movesLeft <= 0)
        {
            PinVentoryPlugin.Logger.LogWarning("Stopped after too many moves. Did the inventory change during sorting?");
            return;
        }

        // Taken just before sending, so the next change after the send counts.
        _snapshot = GameAccess.Snapshot(world.EntityManager, inventory);
        _lastMoveText = description;
        if (!GameAccess.SendMove(world, character, source, target))
        {
            PinVentoryPlugin.Logger.LogWarning($"Could not send move: {_lastMoveText}");
            // A failed send spends no budget and leaves the state Idle.
            return;
        }
        PinVentoryPlugin.Logger.LogInfo($"Moving {_lastMoveText} from slot {source + 1}.");
        _movesLeft--;
        _movesDone++;
        // Each move gets its own MoveTimeoutSeconds.
        _deadline = Time.unscaledTime + PinVentoryPlugin.MoveTimeoutSeconds.Value;
        _state = State.WaitingForMove;
    }
}
