using System.Runtime.CompilerServices;
using static Daltarel.Core.Native;
using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

/// <summary>
/// The single shared core for render + export. A failure is a <see cref="RenderFailure"/> value
/// classified from the native exception, so the UI's error message and the CLI exit code are
/// projections of the same value, not two hand-written switches over raw statuses.
/// </summary>
/// <param name="Class">What the failure means for the user and the CLI.</param>
/// <param name="Message">The exception's message verbatim.</param>
public sealed record RenderFailure(FailureClass Class, string Message)
{
    /// <summary>
    /// Classify any throwable. A <see cref="NativeError"/> whose status is not-ported or
    /// GPU-device-lost gets its own class; anything else is <see cref="FailureClass.Other"/>.
    /// </summary>
    public static RenderFailure Of(Exception e) => e switch
    {
        NativeError { Status: Native.NotPorted } n => new(FailureClass.NotPorted, n.Message),
        NativeError { Status: Native.GpuLost } n => new(FailureClass.GpuLost, n.Message),
        _ => new(FailureClass.Other, e.Message),
    };
}
