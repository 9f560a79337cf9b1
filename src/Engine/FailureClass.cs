namespace Daltarel.Core.Engine;

/// <summary>What a failed run was about: a stage not yet supported on GPU, a lost GPU
/// device, or any other failure.</summary>
public enum FailureClass { NotPorted, GpuLost, Other }
