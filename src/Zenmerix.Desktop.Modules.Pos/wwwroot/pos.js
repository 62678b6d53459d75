// Script module of the POS pages, imported as ./_content/Zenmerix.Desktop.Modules.Pos/pos.js by
// PosTerminalPage (till hotkeys) and ReceiptPrintHost (receipt printing).

const registrations = new Map();
let nextHandle = 1;

/**
 * Forwards the given function keys to dotNetRef.OnHotkey(key). The browser's own action for the
 * key (F7 caret browsing, for example) is suppressed. Returns the handle unregisterHotkeys takes.
 */
export function registerHotkeys(dotNetRef, keys) {
    const wanted = new Set(keys);
    const listener = e => {
        if (!wanted.has(e.key)) return;
        e.preventDefault();
        dotNetRef.invokeMethodAsync("OnHotkey", e.key);
    };
    window.addEventListener("keydown", listener, true);
    const handle = nextHandle++;
    registrations.set(handle, listener);
    return handle;
}

/** Stops forwarding the keys registered under the handle. An unknown handle is ignored. */
export function unregisterHotkeys(handle) {
    const listener = registrations.get(handle);
    if (!listener) return;
    window.removeEventListener("keydown", listener, true);
    registrations.delete(handle);
}

// Paper as in ReceiptPaper: a thermal roll 80 mm wide (600 mm long, 3 mm margin) or A4 (18 mm).
const pages = {
    thermal: "@page { size: 80mm 600mm; margin: 3mm; }",
    a4: "@page { size: A4; margin: 18mm; }",
};

// The print root stays hidden on screen; while printing, only the copy of the receipt in the
// print sheet is shown and every other child of the body is left out.
const rules = `
@media screen { .receipt-print-root, .pos-print-sheet { display: none !important; } }
@media print {
  body > :not(.pos-print-sheet) { display: none !important; }
  .pos-print-sheet { display: block !important; }
}`;

function styleElement(id) {
    let style = document.getElementById(id);
    if (!style) {
        style = document.createElement("style");
        style.id = id;
        document.head.appendChild(style);
    }
    return style;
}

/**
 * Prints the content of the element with the given id on "thermal" or "a4" paper, and nothing
 * else of the page. Returns false when there is nothing to print.
 */
export function printReceipt(elementId, mode) {
    const source = document.getElementById(elementId);
    if (!source || !source.firstElementChild) return false;

    styleElement("pos-print-rules").textContent = rules;
    styleElement("pos-print-page").textContent = pages[mode] ?? pages.thermal;

    // The copy sits directly under the body, outside the Blazor-rendered tree.
    const sheet = document.createElement("div");
    sheet.className = "pos-print-sheet";
    sheet.innerHTML = source.innerHTML;
    document.body.appendChild(sheet);
    try {
        window.print();
    } finally {
        sheet.remove();
    }
    return true;
}
