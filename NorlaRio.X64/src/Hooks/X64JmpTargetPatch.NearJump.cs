namespace NorlaRio.X64.Hooks;

public sealed partial class X64JmpTargetPatch
{
    /// <summary>The five bytes E9 rel32 from <see cref="JmpAddress"/> to <paramref name="target"/>; a target out of reach throws.</summary>
    private byte[] BuildNearJump(ulong target)
        => X64InlineHook.BuildJump(_jumpAddress, target, absolute: false, NearJumpSize);
}
