using Microsoft.AspNetCore.Components;

namespace Pelnoro.UI.Layout;

public partial class AuthLayout : LayoutComponentBase
{
}
