using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.Modules.Pos.UI.Components;

namespace Zenmerix.Desktop.Modules.Pos.UI.Printing;

/// <summary>
/// The hidden element that receipts are rendered into before printing.
///
/// It attaches itself to the injected <see cref="BrowserReceiptPrinter"/> when
/// initialised and detaches on disposal.
///
/// The element id is fixed because the JS module addresses it by id.
/// </summary>
public class ReceiptPrintHost : ComponentBase, IAsyncDisposable
{
    /// <summary>The id the JS module is handed.</summary>
    public const string ElementId = "zenmerix-print-root";

    private const string ModulePath = "./_content/Zenmerix.Desktop.Modules.Pos/pos.js";

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private BrowserReceiptPrinter Printer { get; set; } = default!;

    // Both fields are per-render rather than constructor-time because one host
    // serves every sale of the seat's session: whatever receipt this instance
    // holds is the one PrintAsync was just asked for.
    private Receipt? _receipt;
    /// <summary>
    /// _rendered is replaced on each print. A handshake from an earlier print can therefore never
    /// complete a later one.
    /// </summary>
    private ReceiptFormat _format;
    private TaskCompletionSource? _rendered;
    private IJSObjectReference? _module;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "id", ElementId);
        b.AddAttribute(2, "class", "receipt-print-root");
        b.AddAttribute(3, "aria-hidden", "true");
        if (_receipt != null)
        {
            b.OpenComponent<ReceiptView>(4);
            b.AddComponentParameter(5, nameof(ReceiptView.Receipt), _receipt);
            b.AddComponentParameter(6, nameof(ReceiptView.Format), _format);
            b.CloseComponent();
        }
        b.CloseElement();
    }

    protected override void OnInitialized() => Printer.Attach(this);

    /// <summary>
    /// Renders <paramref name="receipt"/> into the host, waits until that render
    /// has completed, then asks the JS module to print the host's content.
    /// </summary>
    internal async Task<Result> PrintAsync(Receipt receipt, ReceiptFormat format, CancellationToken ct)
    {
        // Continuations run asynchronously, so completing the handshake inside OnAfterRender does
        // not resume printing on the renderer's own call stack.
        var rendered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The fields and the state change go through InvokeAsync because PrintAsync may be called
        // off the renderer's dispatcher, where a render may be reading them.
        await InvokeAsync(() =>
        {
            _receipt = receipt;
            _format = format;
            _rendered = rendered;
            StateHasChanged();
        });

        // Bounded by a timeout and the caller's token, so a render that never
        // completes cannot hold the till.
        await rendered.Task.WaitAsync(TimeSpan.FromSeconds(5), ct);

        try
        {
            // The JS module is imported once per host instance and reused for every later receipt.
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", cancellationToken: ct, [ModulePath]);
            var mode = format == ReceiptFormat.A4 ? "a4" : "thermal";
            // A false result from the JS side means the print could not be prepared. It maps to a
            // failure Result rather than an exception.
            return await _module.InvokeAsync<bool>("printReceipt", ct, ElementId, mode)
                ? Result.Ok()
                : Result.Fail("printer_unavailable", "Couldn't prepare the receipt for printing.");
        }
        catch (JSException ex)
        {
            // Only JSException becomes a failed Result. A timeout or cancellation from the wait
            // above still propagates to the caller.
            return Result.Fail("print_failed", "Printing failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Completes the render handshake once the receipt is actually in the DOM.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        // Only a render that carries a receipt completes the handshake.
        if (_receipt != null) _rendered?.TrySetResult();
    }

    public async ValueTask DisposeAsync()
    {
        // The host detaches first, so the printer stops routing prints here even if disposing the
        // module fails.
        Printer.Detach(this);
        if (_module != null)
            try
            {
                // If the JS side has already disconnected, the module is gone anyway, so that
                // exception is swallowed.
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
    }
}
