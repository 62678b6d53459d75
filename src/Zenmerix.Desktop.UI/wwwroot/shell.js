// The shell's browser side, imported by MainLayout and IdleLockGuard as
// "./_content/Zenmerix.Desktop.UI/shell.js".

let reloadBlocked = false;

// The till is a kiosk: F5, Ctrl+R / Cmd+R (with or without Shift) and Ctrl+F5 would reload the
// page and drop the sale in progress. Installed once however often the layout mounts.
export function blockReloadKeys() {
    if (reloadBlocked) return;
    reloadBlocked = true;
    window.addEventListener('keydown', e => {
        const key = e.key.toLowerCase();
        if (key === 'f5' || ((e.ctrlKey || e.metaKey) && key === 'r')) {
            e.preventDefault();
        }
    }, true);
}

const trackers = new Map();
let nextId = 1;
const activityEvents = ['pointerdown', 'pointermove', 'keydown', 'wheel', 'touchstart'];

// Reports input to dotNetRef.OnActivity() at most once per intervalMs, and the page becoming
// visible again to dotNetRef.OnVisible(). Returns the id untrackActivity takes.
export function trackActivity(dotNetRef, intervalMs) {
    const id = nextId++;
    let last = 0;
    // A call into a component that has just gone away rejects; nothing is left to tell.
    const call = name => dotNetRef.invokeMethodAsync(name).catch(() => { });
    const onActivity = () => {
        const now = Date.now();
        if (now - last < intervalMs) return;
        last = now;
        call('OnActivity');
    };
    const onVisibility = () => {
        if (document.visibilityState === 'visible') call('OnVisible');
    };
    for (const name of activityEvents) {
        window.addEventListener(name, onActivity, { capture: true, passive: true });
    }
    document.addEventListener('visibilitychange', onVisibility);
    trackers.set(id, { onActivity, onVisibility });
    return id;
}

export function untrackActivity(id) {
    const tracker = trackers.get(id);
    if (!tracker) return;
    trackers.delete(id);
    for (const name of activityEvents) {
        window.removeEventListener(name, tracker.onActivity, { capture: true });
    }
    document.removeEventListener('visibilitychange', tracker.onVisibility);
}
