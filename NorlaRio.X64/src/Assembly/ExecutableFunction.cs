/*
 * Produces 64-bit executable code blocks: both Create overloads reach the private constructor,
 * which hands the build callback and optional layout configurator to ExecutableCode with bitness
 * 64 and buildIsAbsolute false.
 */
using System;
using Iced.Intel;
using NorlaRio.Core.Memory;

namespace NorlaRio.X64.Assembly;

/// <summary>Executable native x86-64 block. <see cref="NorlaRio.Core.Memory.ExecutableCode"/> equivalent.</summary>
public sealed class ExecutableFunction : ExecutableCode
{
    private const int Bitness = 64;

    private ExecutableFunction(Action<Assembler, ExecutableCodeLayout> build, Action<ExecutableCodeLayout>? configure)
        : base(Bitness, buildIsAbsolute: false, build, configure) { }

    /// <summary>
    /// Creates a native x86-64 block.
    /// </summary>
    public static ExecutableFunction Create(Action<Assembler, ExecutableCodeLayout> build, Action<ExecutableCodeLayout>? configure = null) => new(build, configure);

    /// <summary>Assembler-only convenience overload.</summary>
    public static ExecutableFunction Create(Action<Assembler> build)
    {
        // Checked here, since wrapping build in a lambda would otherwise defer the null failure
        // until that lambda runs.
        if (build is null)
            throw new ArgumentNullException(nameof(build));
        return new ExecutableFunction((assembler, _) => build(assembler), configure: null);
    }
}
