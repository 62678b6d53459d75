/*
 * Code-behind for a stepwise enrollment screen that moves from server and till name, to account,
 * to an optional tenant choice, to done. NextFromServer checks the address through ParseServer and
 * checks the name before opening the account step. EnrollAsync sends the details to the enrollment
 * service and either keeps the result or, when asked to choose a tenant, lists tenants and repeats
 * with the chosen id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Core.Results;

namespace Zenmerix.Desktop.UI.Screens;

/// <summary>
/// First-run setup: point the till at the ERP, put in an administrator's details, have this PC registered.
/// </summary>
public partial class EnrollmentWizard
{
	public const string DefaultServerUrl = "https://erp.tillhost.example/";

	[Parameter] public EventCallback OnEnrolled { get; set; }
	[Inject] private IDeviceContext Device { get; set; } = default!;
	[Inject] private IAppInfo AppInfo { get; set; } = default!;
	[Inject] private IEnrollmentService Enrollment { get; set; } = default!;

	/// <summary>
	/// Prefills the name from the machine and the address from the device's stored server, else the
	/// default.
	/// </summary>
	protected override void OnInitialized()
	{
		_deviceName = AppInfo.MachineName ?? string.Empty;
		_serverUrl = Device.ServerBaseUrl?.ToString() ?? DefaultServerUrl;
	}

	private Step _step = Step.Server;
	private string _serverUrl = DefaultServerUrl;
	private string _deviceName = string.Empty;
	private string _email = string.Empty;
	private string _password = string.Empty;
	private string? _serverError, _nameError, _error;
	private bool _busy;

	private Uri? _server;
	private string? _tenantId;
	private IReadOnlyList<KeyValuePair<string, string>> _tenants = Array.Empty<KeyValuePair<string, string>>();
	private EnrollmentInfo? _result;

	// Accepts a bare host name as well as a full address; without a scheme, https is assumed.
	internal static Uri? ParseServer(string? text)
	{
		if (string.IsNullOrWhiteSpace(text)) return null;
		var value = text.Trim();
		if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return null;
		if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return null;
		if (string.IsNullOrEmpty(uri.Host)) return null;
		// GetLeftPart drops any query and fragment; a server address carries neither.
		var address = uri.GetLeftPart(UriPartial.Path);
		if (!address.EndsWith('/')) address += "/";
		return new Uri(address);
	}

	private void NextFromServer()
	{
		_server = ParseServer(_serverUrl);
		_serverError = _server is null ? "Enter a web address like https://erp.tillhost.example/" : null;
		// Both checks run together so every error shows at once; the length is measured after
		// trimming.
		_nameError = _deviceName.Trim().Length is > 80 or 0 ? "Give this till a name (up to 80 characters)." : null;
		if (_serverError is null && _nameError is null)
		{
			// Shows the normalised address that will actually be used.
			_serverUrl = _server!.ToString();
			_step = Step.Account;
		}
	}

	private async Task EnrollAsync()
	{
		// _busy stops a second submission while one is awaiting.
		if (_busy || _server is null) return;
		_busy = true;
		_error = null;
		try
		{
			var result = await Enrollment.EnrollAsync(_server, _email.Trim(), _password,
				_deviceName.Trim(), _step == Step.Tenant ? _tenantId : null);
			if (result.IsSuccess)
			{
				_result = result.Value;
				_password = string.Empty;
				_step = Step.Done;
				return;
			}
			var error = result.Error;
			if (error.Code == "choose_tenant" && error.Fields is { Count: > 0 } fields)
			{
				_tenants = fields.OrderBy(t => t.Value, StringComparer.OrdinalIgnoreCase).ToList();
				// A lone tenant is preselected; otherwise the user must pick one.
				_tenantId = _tenants.Count == 1 ? _tenants[0].Key : null;
				_step = Step.Tenant;
				return;
			}
			// Other failures become a message and the step stays unchanged.
			_error = Shell.AuthMessages.For(error);
		}
		finally { _busy = false; }
	}

	private enum Step { Server, Account, Tenant, Done }
}
