using System;

namespace NorlaRio.Abstractions.Hooks.Transaction;

/// <summary>
/// What a registration returns: after the commit it holds the hook and its resolved address, or,
/// when the hook was rejected, throws on access.
/// </summary>
public class HookHandle<THook> where THook : class, IHook
{
    private THook? _hook;
    private ulong _address;
    private Exception? _failure;

    public HookHandle(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public THook Hook
    {
        get
        {
            ThrowIfUnavailable();
            return _hook!;
        }
    }

    public ulong Address
    {
        get
        {
            ThrowIfUnavailable();
            return _address;
        }
    }

    public void Attach(THook hook, ulong address)
    {
        _hook = hook ?? throw new ArgumentNullException(nameof(hook));
        _address = address;
        _failure = null;
    }

    public void Reject(Exception exception)
    {
        _failure = exception ?? throw new ArgumentNullException(nameof(exception));
        _hook = null;
        _address = 0;
    }

    private void ThrowIfUnavailable()
    {
        if (_failure is not null)
            throw _failure as HookTransactionException ?? new HookTransactionException(Name, _failure.Message, _failure);
        if (_hook is null)
            throw new InvalidOperationException($"Hook '{Name}' has not been committed.");
    }
}

/// <summary>
/// The handle of a detour registration.
/// </summary>
public sealed class DetourHandle<TFunction> : HookHandle<IDetour<TFunction>> where TFunction : Delegate
{
    public DetourHandle(string name) : base(name)
    {
    }
}
