/*
 * Brings the listed namespaces into scope for the module's components. The class renders nothing,
 * since its BuildRenderTree body is empty.
 */
namespace Zenmerix.Desktop.Modules.Catalog;

using global::Microsoft.AspNetCore.Components;
using global::Microsoft.AspNetCore.Components.Forms;
using global::Microsoft.AspNetCore.Components.Routing;
using global::Microsoft.AspNetCore.Components.Web;
using global::Microsoft.AspNetCore.Components.Web.Virtualization;
using global::System.Net.Http;
using global::System.Net.Http.Json;
using global::Zenmerix.Desktop.UI.Kit;
using global::Zenmerix.Desktop.UI.Kit.Components;
public class _Imports : ComponentBase
{
    #pragma warning disable 1998
    /// <summary>
    /// Empty on purpose of rendering: any content added here would appear wherever this component
    /// is placed.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
    }
    #pragma warning restore 1998
}
