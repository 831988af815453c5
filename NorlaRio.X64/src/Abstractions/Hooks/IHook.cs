namespace NorlaRio.Abstractions.Hooks;

/// <summary>
/// A hook that can be switched on and off. Every hook is also <see cref="System.IDisposable"/>:
/// disposing disables it and releases what it allocated.
/// </summary>
public interface IHook
{
    string Name { get; }

    void Enable();

    void Disable();
}

/// <summary>
/// What a hook does when its managed callback throws.
/// </summary>
public enum CallbackErrorMode
{
    /// <summary>Log the exception and return as if the callback had not run.</summary>
    Ignore,

    /// <summary>Log the exception and run the recovery action.</summary>
    Recover,

    /// <summary>Let the exception pass through.</summary>
    Throw,
}

/// <summary>
/// Where a hook stub runs the instructions its patch overwrote, relative to the callback.
/// </summary>
public enum OverwrittenInstructionPlacement
{
    BeforeCallback,
    AfterCallback,
}
