// Stand-in for the company server (not the real server): its whole state, in memory, loaded from
// the seed file at start. Every public method takes one lock, so calls apply one at a time.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;
using Zenmerix.Sync.Contracts.Payloads;

namespace Zenmerix.Server;

/// <summary>An expected failure, answered as <see cref="ErrorResponse"/> with this status.</summary>
public sealed class ApiException(int status, string code, string message, Dictionary<string, string>? fields = null)
    : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public Dictionary<string, string>? Fields { get; } = fields;
}

/// <summary>A sale the server booked.</summary>
public sealed record Invoice(long Id, string InvoiceNo, Guid DeviceId, Guid SaleId, string ReceiptNo,
    long? CustomerId, decimal GrandTotal, string ActorUserId, DateTime OccurredAtUtc);

public sealed class ServerState
{
    public const string DesktopDevicesPermission = "Desktop Devices";
    public const string SellPermission = "Item Cart";
    public const int MaxPinAttempts = 5;
    public static readonly TimeSpan PinLockout = TimeSpan.FromMinutes(15);
    private const int HashIterations = 10_000;

    /// <summary>PascalCase, as the till writes and reads (SyncJson).</summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null, PropertyNameCaseInsensitive = true };

    private readonly object _gate = new();
    private readonly TimeProvider _time;
    private readonly Dictionary<string, Tenant> _tenants = [];
    private readonly List<User> _users = [];
    private readonly Dictionary<Guid, Device> _devices = [];
    private readonly Dictionary<Guid, OperationResult> _applied = [];
    private readonly HashSet<Guid> _rejected = [];
    private long _changeSeq;
    private long _nextInvoiceId = 5000;
    private long _nextCustomerId;

    public ServerState(SeedData seed, TimeProvider time)
    {
        _time = time;
        foreach (var t in seed.Tenants)
        {
            if (string.IsNullOrWhiteSpace(t.Settings.TenantName)) t.Settings.TenantName = t.Name;
            t.Policy.CreditSalesEnabled = t.Settings.CreditSalesEnabled;
            _tenants[t.Id] = new Tenant(t);
        }
        foreach (var u in seed.Users)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var pinSalt = RandomNumberGenerator.GetBytes(16);
            _users.Add(new User(u.Id, u.Email, u.DisplayName, u.Permissions, salt, Hash(u.Password, salt),
                pinSalt, u.Pin is null ? null : Hash(u.Pin, pinSalt)));
        }
        _nextCustomerId = seed.Tenants.SelectMany(t => t.Customers).Select(c => c.Id).DefaultIfEmpty(0).Max();

        foreach (var tenant in _tenants.Values)
        {
            var s = tenant.Seed;
            foreach (var x in s.Categories) Touch(tenant, SyncEntities.Category, Key(x.Id), x);
            foreach (var x in s.Items) Touch(tenant, SyncEntities.Item, Key(x.Id), x);
            foreach (var x in s.Customers) Touch(tenant, SyncEntities.Customer, Key(x.Id), x);
            foreach (var x in s.PaymentTypes) Touch(tenant, SyncEntities.PaymentType, Key(x.Id), x);
            foreach (var x in s.Currencies) Touch(tenant, SyncEntities.Currency, Key(x.Id), x);
            foreach (var x in s.VatRates) Touch(tenant, SyncEntities.VatRate, Key(x.Id), x);
            Touch(tenant, SyncEntities.Company, s.Id, s.Company);
            Touch(tenant, SyncEntities.Settings, s.Id, s.Settings);
            foreach (var u in _users.Where(u => u.Can(s.Id, SellPermission)))
            {
                Touch(tenant, SyncEntities.Cashier, u.Id, new CashierSyncDto
                {
                    UserId = u.Id,
                    DisplayName = u.DisplayName,
                    Email = u.Email,
                    Initials = string.Concat(u.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0]))),
                    HasPin = u.PinHash is not null,
                    Permissions = [.. u.Permissions[s.Id]],
                });
            }
        }
    }

    public static ServerState Load(string seedFile, TimeProvider time)
        => new(JsonSerializer.Deserialize<SeedData>(File.ReadAllText(seedFile), new JsonSerializerOptions(Json)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        }) ?? throw new InvalidDataException($"{seedFile} holds no seed data."), time);

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    // === Enrollment and sign-in ===

    public EnrollResponse Enroll(EnrollRequest request)
    {
        lock (_gate)
        {
            var user = CheckPassword(request.Email, request.Password);
            var memberships = user.Permissions.Keys.Where(_tenants.ContainsKey).ToList();
            string tenantId;
            if (request.TenantId is { } chosen)
            {
                tenantId = memberships.Contains(chosen)
                    ? chosen
                    : throw new ApiException(403, "forbidden", "This account is not a member of that business.");
            }
            else if (memberships.Count > 1)
            {
                throw new ApiException(409, "choose_tenant", "Choose the business to register this till with.",
                    memberships.ToDictionary(id => id, id => _tenants[id].Seed.Name));
            }
            else
            {
                tenantId = memberships.Count == 1
                    ? memberships[0]
                    : throw new ApiException(403, "no_active_tenant", "This account belongs to no business.");
            }
            if (!user.Can(tenantId, DesktopDevicesPermission))
                throw new ApiException(403, "forbidden", $"Registering tills needs the \"{DesktopDevicesPermission}\" permission.");
            if (string.IsNullOrWhiteSpace(request.DeviceName))
                throw new ApiException(400, SyncErrorCodes.ValidationFailed, "The till needs a name.",
                    new() { ["DeviceName"] = "The till needs a name." });

            var tenant = _tenants[tenantId];
            var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(36)).Replace('+', '-').Replace('/', '_');
            var device = new Device(Guid.NewGuid(), tenantId, $"T{++tenant.DeviceCount:00}", request.DeviceName.Trim(),
                SHA256.HashData(Encoding.UTF8.GetBytes(secret)), Now);
            _devices[device.Id] = device;
            return new EnrollResponse
            {
                DeviceId = device.Id,
                DeviceSecret = secret,
                DeviceCode = device.Code,
                TenantId = tenantId,
                TenantName = tenant.Seed.Name,
                Policy = tenant.Seed.Policy,
                ServerTimeUtc = Now,
            };
        }
    }

    /// <summary>
    /// The device behind an <c>Authorization: ZenmerixDevice {deviceId}:{secret}</c> header: 401
    /// device_unknown for a bad or unknown credential, 403 device_revoked for a revoked device.
    /// </summary>
    public Device Authenticate(string? authorization)
    {
        lock (_gate)
        {
            var prefix = SyncProtocol.DeviceAuthScheme + " ";
            if (authorization is null
                || !authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || !SyncProtocol.TryParseDeviceCredential(authorization[prefix.Length..].Trim(), out var id, out var secret)
                || !_devices.TryGetValue(id, out var device)
                || !CryptographicOperations.FixedTimeEquals(device.SecretHash, SHA256.HashData(Encoding.UTF8.GetBytes(secret))))
            {
                throw new ApiException(401, SyncErrorCodes.DeviceUnknown, "The device credential is not recognised.");
            }
            if (device.RevokedAtUtc is not null)
                throw new ApiException(403, SyncErrorCodes.DeviceRevoked, "This till was removed from the business.");
            device.LastSeenUtc = Now;
            return device;
        }
    }

    public AuthUserResponse Login(Device device, LoginRequest request)
    {
        lock (_gate)
        {
            RefuseWhilePaused(device);
            return Member(device, CheckPassword(request.Email, request.Password));
        }
    }

    /// <summary>
    /// Checks a cashier's PIN. Wrong PINs count down (invalid_pin with attemptsRemaining); the
    /// last one locks the PIN for <see cref="PinLockout"/> (pin_locked).
    /// </summary>
    public AuthUserResponse PosUnlock(Device device, PosUnlockRequest request)
    {
        lock (_gate)
        {
            RefuseWhilePaused(device);
            var user = _users.FirstOrDefault(u => u.Id == request.UserId)
                ?? throw new ApiException(404, "not_found", "No such user.");
            var answer = Member(device, user);
            if (user.PinHash is null)
                throw new ApiException(401, "pin_not_set", "This user has no POS PIN.");
            if (user.PinLockedUntilUtc > Now)
                throw PinLocked(user);
            if (!Verify(request.Pin, user.PinSalt, user.PinHash))
            {
                if (++user.PinFailures >= MaxPinAttempts)
                {
                    user.PinFailures = 0;
                    user.PinLockedUntilUtc = Now + PinLockout;
                    throw PinLocked(user);
                }
                throw new ApiException(401, "invalid_pin", "Wrong PIN.",
                    new() { ["attemptsRemaining"] = (MaxPinAttempts - user.PinFailures).ToString() });
            }
            user.PinFailures = 0;
            user.PinLockedUntilUtc = null;
            return answer;
        }
    }

    // === Device calls ===

    /// <summary>
    /// Keeps the reported intervals and app sessions and acknowledges every one; the device status
    /// is ModuleDisabled while the business's desktop module is paused.
    /// </summary>
    public HeartbeatResponse Heartbeat(Device device, HeartbeatRequest request)
    {
        lock (_gate)
        {
            device.AppVersion = request.AppVersion;
            foreach (var c in request.Connectivity) device.Connectivity[c.Id] = c;
            foreach (var s in request.AppSessions) device.AppSessions[s.Id] = s;
            var tenant = _tenants[device.TenantId];
            return new HeartbeatResponse
            {
                ServerTimeUtc = Now,
                AckedConnectivityIds = [.. request.Connectivity.Select(c => c.Id)],
                AckedAppSessionIds = [.. request.AppSessions.Select(s => s.Id)],
                Policy = tenant.Seed.Policy,
                PullRequested = tenant.Rows.Values.Max(r => r.Seq) > device.LastPulledSeq,
                DeviceStatus = tenant.DesktopPaused ? DeviceStatuses.ModuleDisabled : DeviceStatuses.Active,
            };
        }
    }

    /// <summary>Applies the operations in order; one result per operation, in the same order.</summary>
    public PushResponse Push(Device device, PushRequest request)
    {
        if (request.Operations.Count > SyncProtocol.MaxPushBatch)
            throw new ApiException(400, SyncErrorCodes.ValidationFailed, $"At most {SyncProtocol.MaxPushBatch} operations per push.");
        lock (_gate)
        {
            RefuseWhilePaused(device);
            var response = new PushResponse { ServerTimeUtc = Now };
            foreach (var op in request.Operations)
            {
                var result = Apply(device, op);
                result.OpId = op.OpId;
                if (OperationStatus.IsTerminalSuccess(result.Status)) _applied[op.OpId] = result;
                else if (result.Status == OperationStatus.Rejected) _rejected.Add(op.OpId);
                response.Results.Add(result);
            }
            return response;
        }
    }

    /// <summary>
    /// One page of the tenant's changes after the cursor (the server change sequence). An empty
    /// cursor starts a snapshot; its pages carry an "s" cursor until the last one completes it.
    /// </summary>
    public PullResponse Pull(Device device, string? cursor, int? take)
    {
        var size = Math.Clamp(take ?? SyncProtocol.DefaultPullTake, 1, SyncProtocol.MaxPullTake);
        var snapshot = string.IsNullOrEmpty(cursor) || cursor.StartsWith('s');
        var digits = string.IsNullOrEmpty(cursor) ? "0" : cursor.TrimStart('s');
        if (!long.TryParse(digits, out var after) || after < 0)
            throw new ApiException(400, SyncErrorCodes.ValidationFailed, "The pull cursor is not valid.",
                new() { ["cursor"] = "Start again with an empty cursor." });
        lock (_gate)
        {
            RefuseWhilePaused(device);
            var rows = _tenants[device.TenantId].Rows.Values.Where(r => r.Seq > after).OrderBy(r => r.Seq).Take(size + 1).ToList();
            var hasMore = rows.Count > size;
            var page = rows.Take(size).ToList();
            var last = page.Count > 0 ? page[^1].Seq : after;
            if (!hasMore) device.LastPulledSeq = last;
            return new PullResponse
            {
                HasMore = hasMore,
                SnapshotStarted = string.IsNullOrEmpty(cursor),
                SnapshotComplete = snapshot && !hasMore,
                ServerTimeUtc = Now,
                NextCursor = (snapshot && hasMore ? "s" : "") + last,
                Changes = [.. page.Select(r => new EntityChange
                {
                    Entity = r.Entity,
                    Id = r.Id,
                    Op = ChangeOps.Upsert,
                    DataJson = JsonSerializer.Serialize(r.Data, r.Data.GetType(), Json),
                })],
            };
        }
    }

    // === Stand-in admin ===

    /// <summary>The real server's admin screen: a revoked device is refused on every call.</summary>
    public bool RevokeDevice(Guid deviceId)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(deviceId, out var device)) return false;
            device.RevokedAtUtc ??= Now;
            return true;
        }
    }

    /// <summary>The real server's admin screen: pauses or resumes the desktop module of a business.</summary>
    public bool SetDesktopPaused(string tenantId, bool paused)
    {
        lock (_gate)
        {
            if (!_tenants.TryGetValue(tenantId, out var tenant)) return false;
            tenant.DesktopPaused = paused;
            return true;
        }
    }

    /// <summary>Changes an item as the back office would; the next pull brings it.</summary>
    public void UpdateItem(string tenantId, long itemId, Action<ItemSyncDto> change)
    {
        lock (_gate)
        {
            var tenant = _tenants[tenantId];
            var item = tenant.Seed.Items.First(i => i.Id == itemId);
            change(item);
            Touch(tenant, SyncEntities.Item, Key(itemId), item);
        }
    }

    public IReadOnlyList<Invoice> Invoices(string tenantId)
    {
        lock (_gate) return [.. _tenants[tenantId].Invoices];
    }

    // === Operations ===

    private OperationResult Apply(Device device, SyncOperation op)
    {
        if (_applied.TryGetValue(op.OpId, out var earlier))
            return new OperationResult { Status = OperationStatus.Duplicate, ServerRefs = new(earlier.ServerRefs), Warnings = earlier.Warnings };
        foreach (var dependency in op.DependsOn ?? [])
        {
            if (_rejected.Contains(dependency))
                return Rejected(RejectCodes.Conflict, $"Operation {dependency} it depends on was rejected.");
            if (!_applied.ContainsKey(dependency))
                return new OperationResult { Status = OperationStatus.Deferred, Code = RejectCodes.DependencyPending, Message = $"Waiting for operation {dependency}." };
        }
        var tenant = _tenants[device.TenantId];
        if (!_users.Any(u => u.Id == op.ActorUserId && u.Permissions.ContainsKey(tenant.Seed.Id)))
            return Rejected(RejectCodes.UnknownActor, $"Unknown user '{op.ActorUserId}'.");
        return op.Type switch
        {
            OperationTypes.PosSaleV1 => Read<PosSaleV1>(op) is { } sale ? ApplySale(tenant, device, op, sale) : InvalidPayload(),
            OperationTypes.CustomerCreateV1 => Read<CustomerCreateV1>(op) is { } customer ? ApplyCustomer(tenant, customer) : InvalidPayload(),
            _ => Rejected(RejectCodes.UnknownType, $"Unknown operation type '{op.Type}'."),
        };
    }

    private OperationResult ApplySale(Tenant tenant, Device device, SyncOperation op, PosSaleV1 sale)
    {
        var settings = tenant.Seed.Settings;
        if (sale.SaleId == Guid.Empty || string.IsNullOrWhiteSpace(sale.ReceiptNo) || sale.Lines.Count == 0
            || sale.Lines.Any(l => l.Quantity <= 0)
            || sale.Tenders.Any(t => t.Kind is not (TenderKinds.Cash or TenderKinds.Manual or TenderKinds.Credit))
            || sale.Customer is { IsValid: false })
        {
            return InvalidPayload();
        }

        long? customerId = settings.WalkInCustomerId;
        if (sale.Customer is { } customer)
        {
            customerId = customer.ServerId is { } serverId
                ? tenant.Seed.Customers.Any(c => c.Id == serverId) ? serverId : null
                : tenant.CustomerByClientId.TryGetValue(customer.ClientId!.Value, out var mapped) ? mapped : null;
            if (customerId is null)
                return Rejected(RejectCodes.UnknownCustomer, "The sale's customer is not known to the server.");
        }

        var warnings = new List<OperationWarning>();
        foreach (var line in sale.Lines)
        {
            var item = tenant.Seed.Items.FirstOrDefault(i => i.Id == line.ItemId);
            if (item is null)
                return Rejected(RejectCodes.UnknownItem, $"Item {line.ItemId} ({line.ItemName}) is not known to the server.");
            if (line.UnitPrice != item.UnitPrice)
                warnings.Add(new OperationWarning { Code = WarningCodes.PriceDiffersFromList, Message = $"{item.Name} sold at {line.UnitPrice} (list price {item.UnitPrice})." });
        }

        foreach (var sold in sale.Lines.GroupBy(l => l.ItemId))
        {
            var item = tenant.Seed.Items.First(i => i.Id == sold.Key);
            if (!settings.PhysicalStockEnabled || item.IsService) continue;
            item.Quantity -= sold.Sum(l => l.Quantity);
            Touch(tenant, SyncEntities.Item, Key(item.Id), item);
            if (item.Quantity < 0)
                warnings.Add(new OperationWarning { Code = WarningCodes.Oversold, Message = $"{item.Name} stock is now {item.Quantity}." });
        }

        var invoice = new Invoice(++_nextInvoiceId, $"INV-{++tenant.InvoiceCount:000000}", device.Id, sale.SaleId,
            sale.ReceiptNo, customerId, sale.GrandTotal, op.ActorUserId, op.OccurredAtUtc);
        tenant.Invoices.Add(invoice);
        return new OperationResult
        {
            Status = warnings.Count > 0 ? OperationStatus.AppliedWithWarnings : OperationStatus.Applied,
            Warnings = warnings.Count > 0 ? warnings : null,
            ServerRefs = new() { ["invoiceId"] = invoice.Id.ToString(), ["invoiceNo"] = invoice.InvoiceNo },
        };
    }

    /// <summary>Creates the customer (once per client id) and answers its id under "customerId".</summary>
    private OperationResult ApplyCustomer(Tenant tenant, CustomerCreateV1 payload)
    {
        if (payload.ClientId == Guid.Empty || string.IsNullOrWhiteSpace(payload.Name))
            return InvalidPayload();
        if (!tenant.CustomerByClientId.TryGetValue(payload.ClientId, out var id))
        {
            id = ++_nextCustomerId;
            var customer = new CustomerSyncDto
            {
                Id = id,
                Name = payload.Name.Trim(),
                CompanyName = payload.CompanyName,
                Phone = payload.Phone,
                Email = payload.Email,
                Active = true,
            };
            tenant.Seed.Customers.Add(customer);
            tenant.CustomerByClientId[payload.ClientId] = id;
            Touch(tenant, SyncEntities.Customer, Key(id), customer);
        }
        return new OperationResult { Status = OperationStatus.Applied, ServerRefs = new() { ["customerId"] = id.ToString() } };
    }

    private static T? Read<T>(SyncOperation op) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(op.PayloadJson, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static OperationResult InvalidPayload() => Rejected(RejectCodes.InvalidPayload, "The operation's payload is not valid.");

    private static OperationResult Rejected(string code, string message)
        => new() { Status = OperationStatus.Rejected, Code = code, Message = message };

    // === Helpers ===

    private User CheckPassword(string email, string password)
    {
        var user = _users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
        return user is not null && Verify(password ?? string.Empty, user.Salt, user.PasswordHash)
            ? user
            : throw new ApiException(401, "invalid_credentials", "Wrong email or password.");
    }

    /// <summary>The user as a member of the device's tenant; 403 no_active_tenant otherwise.</summary>
    private AuthUserResponse Member(Device device, User user)
    {
        if (!user.Permissions.TryGetValue(device.TenantId, out var permissions))
            throw new ApiException(403, "no_active_tenant", "This account does not belong to this till's business.");
        return new AuthUserResponse
        {
            UserId = user.Id,
            DisplayName = user.DisplayName,
            Email = user.Email,
            TenantId = device.TenantId,
            TenantName = _tenants[device.TenantId].Seed.Name,
            Permissions = [.. permissions],
        };
    }

    /// <summary>403 module_disabled while the device's business has its desktop module paused.</summary>
    private void RefuseWhilePaused(Device device)
    {
        if (_tenants[device.TenantId].DesktopPaused)
            throw new ApiException(403, SyncErrorCodes.ModuleDisabled, "Desktop tills are turned off for this business.");
    }

    private ApiException PinLocked(User user) => new(401, "pin_locked", "Too many wrong PINs.",
        new() { ["lockedUntilUtc"] = user.PinLockedUntilUtc!.Value.ToString("O") });

    private void Touch(Tenant tenant, string entity, string id, object data)
        => tenant.Rows[(entity, id)] = new Row(entity, id, data, ++_changeSeq);

    private static string Key(long id) => id.ToString();

    private static byte[] Hash(string secret, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(secret, salt, HashIterations, HashAlgorithmName.SHA256, 32);

    private static bool Verify(string secret, byte[] salt, byte[] hash)
        => CryptographicOperations.FixedTimeEquals(Hash(secret, salt), hash);

    private sealed record Row(string Entity, string Id, object Data, long Seq);

    private sealed class Tenant(SeedTenant seed)
    {
        public SeedTenant Seed { get; } = seed;
        public Dictionary<(string Entity, string Id), Row> Rows { get; } = [];
        public Dictionary<Guid, long> CustomerByClientId { get; } = [];
        public List<Invoice> Invoices { get; } = [];
        public int DeviceCount { get; set; }
        public int InvoiceCount { get; set; }
        public bool DesktopPaused { get; set; }
    }

    private sealed class User(string id, string email, string displayName, Dictionary<string, List<string>> permissions,
        byte[] salt, byte[] passwordHash, byte[] pinSalt, byte[]? pinHash)
    {
        public string Id { get; } = id;
        public string Email { get; } = email;
        public string DisplayName { get; } = displayName;
        public Dictionary<string, List<string>> Permissions { get; } = permissions;
        public byte[] Salt { get; } = salt;
        public byte[] PasswordHash { get; } = passwordHash;
        public byte[] PinSalt { get; } = pinSalt;
        public byte[]? PinHash { get; } = pinHash;
        public int PinFailures { get; set; }
        public DateTime? PinLockedUntilUtc { get; set; }

        public bool Can(string tenantId, string permission)
            => Permissions.TryGetValue(tenantId, out var granted) && granted.Contains(permission);
    }
}

/// <summary>A registered till.</summary>
public sealed class Device(Guid id, string tenantId, string code, string name, byte[] secretHash, DateTime enrolledAtUtc)
{
    public Guid Id { get; } = id;
    public string TenantId { get; } = tenantId;
    public string Code { get; } = code;
    public string Name { get; } = name;
    internal byte[] SecretHash { get; } = secretHash;
    public DateTime EnrolledAtUtc { get; } = enrolledAtUtc;
    public DateTime? RevokedAtUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public string? AppVersion { get; set; }
    public long LastPulledSeq { get; set; }
    public Dictionary<Guid, ConnectivityIntervalDto> Connectivity { get; } = [];
    public Dictionary<Guid, AppSessionDto> AppSessions { get; } = [];
}
