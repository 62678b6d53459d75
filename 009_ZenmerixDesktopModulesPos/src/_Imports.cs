using Microsoft.AspNetCore.Components;

namespace Zenmerix.Desktop.Modules.Pos;

/// <summary>
/// Empty component class.
/// </summary>
public class _Imports : ComponentBase
{
}
