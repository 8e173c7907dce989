using System.Runtime.CompilerServices;
using Bunit;

namespace Pelnoro.Tests;

internal static class BunitSettings
{
    /// <summary>
    /// Components here wait on Firebird and on loopback HTTP: on a busy two-core machine a render
    /// can take longer than bUnit's one-second default.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() => BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
}
