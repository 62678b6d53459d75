using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Catalog.Application;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// The one sale a cashier is running: the cart, who it's for, and the note — plus every
/// verb the screen needs (scan / find / add, adjust, remove, price, hold, resume, pay).
///
/// The state is always the user's own: each signed-in user has one draft of their own,
/// keyed by their user id, and <see cref="Draft"/> is the draft of whoever is acting now.
///
/// Returned results are how the screen learns why an add did not happen —
/// <see cref="Result{T}"/> — rather than exceptions for ordinary scan misses.
/// </summary>
public sealed class PosTerminal : IDisposable
{
	private readonly ICatalog _catalog;
	private readonly IStockService _stock;
	private readonly ICheckoutService _checkout;
	private readonly IHeldCarts _held;
	private readonly ICustomerDirectory _customers;
	private readonly ICurrentSession _session;

	/// <summary>Every user's draft, keyed by their id. <see cref="Draft"/> is what the acting user sees.</summary>
	private readonly Dictionary<string, SaleDraft> _drafts = new(StringComparer.Ordinal);
	/// <summary>
	/// Held once for the whole terminal rather than per draft. It is replaced as a whole on every
	/// refresh and on NewSale.
	/// </summary>
	private IReadOnlyDictionary<long, int?> _availability = new Dictionary<long, int?>();

	public PosTerminal(
		ICatalog catalog,
		IStockService stock,
		ICheckoutService checkout,
		IHeldCarts held,
		ICustomerDirectory customers,
		ICurrentSession session)
	{
		_catalog = catalog;
		_stock = stock;
		_checkout = checkout;
		_held = held;
		_customers = customers;
		_session = session;
		// Removed in Dispose; while subscribed, the session holds a reference to this terminal.
		_session.Changed += OnSessionChanged;
	}

	/// <summary>Raised when the sale, its availability or the acting user changes.</summary>
	public event Action? Changed;

	public Cart Cart => Draft.Cart;
	public CustomerSummary? Customer => Draft.Customer;
	public string? Note => Draft.Note;

	/// <summary>Units on hand per item id (null = untracked). Absent entry = not loaded yet.</summary>
	public IReadOnlyDictionary<long, int?> Availability => _availability;

	/// <summary>Whether the signed-in user may sell a line below its catalog price.</summary>
	public bool CanOverridePrice => _session.Current?.Has("POS Price Override") ?? false;

	private SaleDraft Draft
	{
		get
		{
			// Everyone who acts with no signed-in user shares a single draft under this fallback
			// key.
			string key = _session.Current?.UserId ?? string.Empty;
			if (!_drafts.TryGetValue(key, out SaleDraft? draft))
				_drafts[key] = draft = new SaleDraft();
			return draft;
		}
	}

	// ----- building the sale ------------------------------------------------

	/// <summary>Scans a code: resolves it and adds one unit. The barcode-gun path.</summary>
	public async Task<Result<CartLine>> ScanAsync(string code, CancellationToken ct = default)
	{
		CatalogItem? item = await _catalog.FindByScanCodeAsync(code, ct);
		if (item is null)
			return Result<CartLine>.Fail("item_not_found", $"No item matches \"{code.Trim()}\".");
		return await AddAsync(item, 1, ct);
	}

	public async Task<Result<CartLine>> AddAsync(CatalogItem item, int quantity = 1, CancellationToken ct = default)
	{
		ArgumentNullException.ThrowIfNull(item);
		// An inactive item gets the same error code as a scan miss, so the screen handles both the
		// same way.
		if (!item.Active)
			return Result<CartLine>.Fail("item_not_found", "This item is no longer sold.");

		Result<CartLine> added = Cart.Add(ToCartItem(item), quantity);
		// Availability is reloaded only when the cart actually changed; a rejected add leaves the
		// old figures.
		if (added.IsSuccess)
			await RefreshAvailabilityAsync(ct);
		return added;
	}

	public async Task<Result> SetQuantityAsync(Guid lineId, int quantity, CancellationToken ct = default)
	{
		Result result = Cart.SetQuantity(lineId, quantity);
		if (result.IsSuccess)
			await RefreshAvailabilityAsync(ct);
		return result;
	}

	public async Task<Result> RemoveAsync(Guid lineId, CancellationToken ct = default)
	{
		Result result = Cart.Remove(lineId);
		if (result.IsSuccess)
			await RefreshAvailabilityAsync(ct);
		return result;
	}

	public Result OverridePrice(Guid lineId, decimal unitPrice)
	{
		// The Cart decides whether to accept the price and gets the permission as an argument.
		// With nobody signed in the permission is false.
		Result result = Cart.OverridePrice(lineId, unitPrice, CanOverridePrice);
		if (result.IsSuccess)
			Notify();
		return result;
	}

	public Result ResetPrice(Guid lineId)
	{
		Result result = Cart.ResetPrice(lineId);
		if (result.IsSuccess)
			Notify();
		return result;
	}

	public void SetCustomer(CustomerSummary? customer)
	{
		Draft.Customer = customer;
		Notify();
	}

	public void SetNote(string? note)
	{
		// Whitespace-only input is stored as null, and any other text is trimmed. For example, "
		// hi " becomes "hi".
		Draft.Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
		Notify();
	}

	/// <summary>Throws the sale away and starts an empty one for the acting user.</summary>
	public void NewSale()
	{
		// The acting user's draft is replaced, not cleared, so other users' drafts are untouched.
		_drafts[_session.Current?.UserId ?? string.Empty] = new SaleDraft();
		_availability = new Dictionary<long, int?>();
		Notify();
	}

	// ----- hold & resume ----------------------------------------------------

	/// <summary>Parks the live cart and starts a new sale.</summary>
	public async Task<Result> HoldAsync(string? label = null, CancellationToken ct = default)
	{
		Result<HeldCartSummary> held = await _held.HoldAsync(Cart, Customer, label, Note, ct);
		// If parking fails, the live cart stays as it is and no new sale is started.
		if (!held.IsSuccess)
			return held.Error;

		NewSale();
		return Result.Ok();
	}

	public Task<IReadOnlyList<HeldCartSummary>> ListHeldAsync(CancellationToken ct = default)
		=> _held.ListAsync(ct);

	/// <summary>Deletes a held cart by id, without resuming it.</summary>
	public async Task DeleteHeldAsync(Guid heldCartId, CancellationToken ct = default)
	{
		await _held.DeleteAsync(heldCartId, ct);
		Notify();
	}

	/// <summary>
	/// Brings a held cart back to life. The live cart, if it had sales in it, is
	/// parked first rather than overwritten — resume is a swap, not a discard.
	/// </summary>
	public async Task<Result> ResumeAsync(Guid heldCartId, CancellationToken ct = default)
	{
		// Checked BEFORE holding the live cart, so an id that is already gone does not park
		// the cashier's current sale as a side effect.
		IReadOnlyList<HeldCartSummary> held = await _held.ListAsync(ct);
		if (!held.Any(h => h.Id == heldCartId))
			return Result.Fail("held_cart_not_found", "That held sale is gone (resumed or deleted on this till).");

		// A resume over a non-empty cart parks the current one first.
		if (!Cart.IsEmpty)
		{
			Result<HeldCartSummary> parked = await _held.HoldAsync(Cart, Customer, null, Note, ct);
			if (!parked.IsSuccess)
				return parked.Error;
		}

		// This runs only after the existence check and after any parking, so a failure here comes
		// after the live cart may already be held.
		Result<ResumedCart> taken = await _held.TakeAsync(heldCartId, ct);
		if (!taken.IsSuccess)
		{
			// The live cart was parked above, so it is cleared rather than left twice.
			if (!Cart.IsEmpty)
				NewSale();
			return taken.Error;
		}
		ResumedCart resumed = taken.Value;

		// The held cart keeps only a customer reference, so the customer summary is loaded again
		// from the directory. A null reference leaves the sale without a customer.
		SaleDraft next = new()
		{
			Cart = resumed.Cart,
			Note = resumed.Note,
			Customer = resumed.Customer is null ? null : await _customers.GetAsync(resumed.Customer.Value, ct)
		};
		// This replaces the acting user's draft outright. A non-empty live cart was already parked
		// above, so nothing is lost here.
		_drafts[_session.Current?.UserId ?? string.Empty] = next;
		await RefreshAvailabilityAsync(ct);
		return Result.Ok();
	}

	// ----- checkout ---------------------------------------------------------

	/// <summary>Advisory only.</summary>
	public Task<IReadOnlyList<StockShortfall>> CheckStockAsync(CancellationToken ct = default)
		=> _stock.CheckAsync(Cart, ct);

	public async Task<Result<CheckoutResult>> CheckoutAsync(
		IReadOnlyList<TenderInput> tenders,
		bool payRemainderOnCredit,
		bool confirmOversell,
		CancellationToken ct = default)
	{
		var request = new CheckoutRequest(
			Cart,
			Customer?.Ref,
			tenders,
			PayRemainderOnCredit: payRemainderOnCredit,
			ConfirmOversell: confirmOversell,
			Note);

		Result<CheckoutResult> result = await _checkout.ExecuteAsync(request, ct);
		// Only a successful checkout clears the sale; on failure the cart stays so the cashier can
		// retry with other tenders.
		if (result.IsSuccess)
			NewSale();
		return result;
	}

	/// <summary>
	/// Loads units on hand for every item in the cart. Called after every cart mutation,
	/// so the grid can tell <i>now</i>, not at checkout.
	/// </summary>
	public async Task RefreshAvailabilityAsync(CancellationToken ct = default)
	{
		// An empty cart skips the stock lookup entirely.
		_availability = Cart.IsEmpty
			? new Dictionary<long, int?>()
			: await _stock.GetAvailableAsync(Cart.Lines.Select(l => l.Item.ItemId), ct);
		Notify();
	}

	/// <summary>Unsubscribes from the session.</summary>
	public void Dispose() => _session.Changed -= OnSessionChanged;

	internal static CartItem ToCartItem(CatalogItem item) =>
		new(
			item.Id,
			item.Name,
			item.Code ?? item.Barcode ?? item.Sku,
			item.UnitPrice,
			item.CostPrice,
			item.VatPercent,
			item.IsService);

	/// <summary>
	/// The acting user changed: the screen now shows their draft, with its own stock figures; the
	/// others stay untouched.
	/// </summary>
	private void OnSessionChanged(object? sender, EventArgs e) => _ = RefreshAvailabilityAsync();

	private void Notify() => Changed?.Invoke();

	/// <summary>One user's own sale — see the <see cref="PosTerminal"/> summary for why it is per user.</summary>
	private sealed class SaleDraft
	{
		public Cart Cart { get; init; } = new();
		public CustomerSummary? Customer { get; set; }
		public string? Note { get; set; }
	}
}
