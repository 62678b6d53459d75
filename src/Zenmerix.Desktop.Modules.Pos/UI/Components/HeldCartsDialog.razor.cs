using Microsoft.AspNetCore.Components;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.UI.Kit;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.Modules.Pos.UI.Components;

/// <summary>
/// Sales parked on this terminal. Resuming switches the cart to the parked sale — and holds
/// the current one first, which the dialog warns about when <see cref="CurrentCartEmpty"/> is false.
/// </summary>
public partial class HeldCartsDialog
{
	private IReadOnlyList<HeldCartSummary>? _items;
	private Guid? _confirmDelete;
	private bool _busy;
	private string? _error;
	private bool _wasOpen;

	[Parameter] public bool Open { get; set; }

	[Parameter, EditorRequired] public PosTerminal Terminal { get; set; } = null!;

	/// <summary>True when the current cart has no lines; otherwise resuming holds it first.</summary>
	[Parameter] public bool CurrentCartEmpty { get; set; }

	[Parameter] public EventCallback OnClose { get; set; }

	/// <summary>Fired after a held sale is resumed.</summary>
	[Parameter] public EventCallback OnResumed { get; set; }

	[Parameter] public EventCallback OnChanged { get; set; }

	protected override async Task OnParametersSetAsync()
	{
		// Loads only on the closed-to-open edge, so parent re-renders while open keep the list and
		// any pending delete confirmation.
		if (Open && !_wasOpen)
		{
			_error = null;
			_confirmDelete = null;
			_items = await Terminal.ListHeldAsync();
		}
		_wasOpen = Open;
	}

	private async Task ResumeAsync(Guid id)
	{
		_busy = true;
		try
		{
			// _busy disables every row button until this finishes, so a second click can't resume
			// or delete mid-call.
			var result = await Terminal.ResumeAsync(id);
			if (result.IsSuccess)
			{
				await OnResumed.InvokeAsync();
			}
			else
			{
				// On failure the list is re-read, since the sale may have been resumed or removed
				// elsewhere.
				_error = result.Error.Message;
				_items = await Terminal.ListHeldAsync();
			}
		}
		finally { _busy = false; }
	}

	private async Task DeleteAsync(Guid id)
	{
		_busy = true;
		try
		{
			// The list is reloaded after the delete, not edited locally, so it matches what the
			// terminal now holds.
			await Terminal.DeleteHeldAsync(id);
			_confirmDelete = null;
			_items = await Terminal.ListHeldAsync();
			await OnChanged.InvokeAsync();
		}
		finally { _busy = false; }
	}
}
