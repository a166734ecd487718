/*
 * Holds back run startup in arena mode until the menu flow finishes. OnRunStarting defers arena
 * runs, and the first Request press starts the menu. Each press toggles whether it should open,
 * and Complete reports that choice once ready, then resets.
 */
namespace ArenaPvP;

internal sealed class DeferredMenuStartup {
    bool deferred;
    bool started;
    bool openRequested;

    internal bool Waiting { get { return deferred; } }

    internal bool OnRunStarting(bool arena, bool ready) {
        if (ready) return true;
        if (started) return false;
        Reset();
        deferred = arena;
        return !arena;
    }
    internal bool Request(bool pressed) {
        if (!deferred || !pressed) return false;
        openRequested = !openRequested;
        if (started) return false;
        started = true;
        return true;
    }
    internal bool Complete(bool ready) {
        if (!deferred || !ready) return false;
        bool open = started && openRequested;
        Reset();
        return open;
    }
    internal void Reset() { deferred = started = openRequested = false; }
}
