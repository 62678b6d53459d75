using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>Where a cached checkout sits in its push cycle.</summary>
public enum SaleSyncState
{
    /// <summary>Not yet sent to the server.</summary>
    Pending = 0,
    /// <summary>Acknowledged by the server.</summary>
    Synced = 1,
    /// <summary>Accepted with warnings.</summary>
    SyncedWithWarnings = 2,
    /// <summary>The server could not accept it.</summary>
    Rejected = 3
}
