/*
 * Renders a modal dialog only while Open is true: a backdrop holding a titled header, a body and
 * an optional footer. Backdrop clicks, Escape and the header close button all lead to CloseAsync,
 * which only raises OnClose, so the parent must set Open back to false itself. OnParametersSet
 * spots the closed-to-open change and marks focus as pending. OnAfterRenderAsync then focuses the
 * captured dialog element, because the reference only exists after render. Busy blocks Escape and
 * backdrop closing and disables the close button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenmerix.Desktop.UI.Kit.Components;

/// <summary>Modal dialog — focus moves in on open; Escape and backdrop click close it.</summary>
public class Dialog : ComponentBase
{
    /// <summary>
    /// Eight hex characters of a new GUID, fixed for this instance, shared by the h2 id and
    /// aria-labelledby so they always match and separate dialogs are unlikely to clash.
    /// </summary>
    private readonly string _titleId = "dlg-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Set by the element reference capture during render, so it is only usable from
    /// OnAfterRenderAsync onward.
    /// </summary>
    private ElementReference _element;
    private bool _focusPending;
    /// <summary>
    /// Open as of the previous parameter set, so focus is requested only on a false-to-true change
    /// and not on every re-render while open.
    /// </summary>
    private bool _wasOpen;

    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public RenderFragment? Footer { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public bool Alert { get; set; }

    [Parameter]
    [EditorRequired]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public bool Dismissable { get; set; } = true;

    [Parameter]
    public DialogSize Size { get; set; } = DialogSize.Medium;

    [Parameter]
    public bool FocusOnOpen { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Open)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nx-dialog-backdrop");
            // A click that lands on the backdrop itself closes the dialog, subject to Dismissable
            // and Busy.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBackdropClick));
            builder.AddAttribute(3, "b-grdae7k0ws");
            builder.OpenElement(4, "div");
            // For example, DialogSize.Medium gives the class "nx-dialog-medium".
            builder.AddAttribute(5, "class", "nx-dialog nx-dialog-" + Size.ToString().ToLowerInvariant());
            builder.AddAttribute(6, "role", Alert ? "alertdialog" : "dialog");
            builder.AddAttribute(7, "aria-modal", "true");
            builder.AddAttribute(8, "aria-labelledby", _titleId);
            // A tabindex of -1 lets FocusAsync focus the dialog without adding it to the Tab
            // order.
            builder.AddAttribute(9, "tabindex", "-1");
            // Stops clicks inside the dialog from bubbling to the backdrop's onclick, which would
            // otherwise close it.
            builder.AddEventStopPropagationAttribute(10, "onclick", true);
            builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            builder.AddAttribute(12, "b-grdae7k0ws");
            builder.AddElementReferenceCapture(13, value => _element = value);
            builder.OpenElement(14, "header");
            builder.AddAttribute(15, "class", "nx-dialog-header");
            builder.AddAttribute(16, "b-grdae7k0ws");
            builder.OpenElement(17, "h2");
            builder.AddAttribute(18, "id", _titleId);
            builder.AddAttribute(19, "class", "nx-dialog-title");
            builder.AddAttribute(20, "b-grdae7k0ws");
            builder.AddContent(21, Title);
            builder.CloseElement();
            if (Dismissable)
            {
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "type", "button");
                builder.AddAttribute(24, "class", "btn btn-ghost btn-sm btn-icon");
                builder.AddAttribute(25, "aria-label", "Close");
                // Blazor leaves out the disabled attribute when Busy is false.
                builder.AddAttribute(26, "disabled", Busy);
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                builder.AddAttribute(28, "b-grdae7k0ws");
                builder.OpenComponent<Icon>(29);
                builder.AddComponentParameter(30, "Name", "x");
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n            ");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "nx-dialog-body");
            builder.AddAttribute(34, "b-grdae7k0ws");
            builder.AddContent(35, ChildContent);
            builder.CloseElement();
            if (Footer is not null)
            {
                builder.OpenElement(36, "footer");
                builder.AddAttribute(37, "class", "nx-dialog-footer");
                builder.AddAttribute(38, "b-grdae7k0ws");
                builder.AddContent(39, Footer);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override void OnParametersSet()
    {
        // Example: Open goes from false to true with FocusOnOpen true, so _focusPending becomes
        // true; a later parameter set with Open still true leaves it untouched.
        if (Open && !_wasOpen)
        {
            _focusPending = FocusOnOpen;
        }

        _wasOpen = Open;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // When Open is false the dialog element was not rendered, so no focus is tried.
        if (_focusPending && Open)
        {
            // Cleared before the await so that a re-render during the call does not focus the
            // dialog a second time.
            _focusPending = false;
            try
            {
                await _element.FocusAsync();
            }
            catch (InvalidOperationException)
            {
                // Element not mounted yet (e.g. conditional content) — dialog done its job anyway.
            }
        }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape" && Dismissable && !Busy)
        {
            await CloseAsync();
        }
    }

    private async Task OnBackdropClick()
    {
        if (Dismissable && !Busy)
        {
            await CloseAsync();
        }
    }

    /// <summary>
    /// Only notifies the parent; Open is left as it is, so nothing closes unless the handler
    /// changes it.
    /// </summary>
    private Task CloseAsync() => OnClose.InvokeAsync();
}
