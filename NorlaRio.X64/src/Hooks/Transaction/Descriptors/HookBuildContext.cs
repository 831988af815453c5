/*
 * Carries the hook backend and an optional logger factory into each descriptor's Prepare, and
 * hands out loggers that fall back to NullLogger when no factory is set.
 */
using Microsoft.Extensions.Logging;
using NorlaRio.Abstractions.Hooks;

namespace NorlaRio.X64.Hooks.Transaction.Descriptors;

internal readonly struct HookBuildContext
{
    public HookBuildContext(IHookBackend backend, ILoggerFactory? loggerFactory)
    {
        Backend = backend;
        LoggerFactory = loggerFactory;
    }

    public IHookBackend Backend { get; }

    public ILoggerFactory? LoggerFactory { get; }

    public ILogger CreateLogger(string category)
        => LoggerFactory?.CreateLogger(category) ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
}
