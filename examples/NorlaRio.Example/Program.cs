using System;
using System.Runtime.InteropServices;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Core.Memory;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Hooks.Transaction;
using NorlaRio.X64.Memory.Scanners;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Example;

/// <summary>
/// Assembles a small function, finds it by pattern, calls it, hooks it, and calls it again.
/// The function takes its arguments as on Linux x64 (System V: rdi, rsi).
/// </summary>
public static unsafe class Program
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long Add(long a, long b);

    public static void Main()
    {
        // long Add(long a, long b) => a + b, behind a marker constant that the pattern finds.
        using var function = ExecutableFunction.Create(asm =>
        {
            asm.mov(r11, 0x4F4952414C524F4EUL);
            asm.mov(rax, rdi);
            asm.add(rax, rsi);
            asm.ret();
        });

        using var region = ScanRegion.FromPointer(function.Address, 64, "example");
        var scanner = DataScanner.Create(region).Scan("49 BB 4E 4F 52 4C 41 52 49 4F");
        if (!scanner.Found)
            throw new InvalidOperationException("The pattern was not found.");

        var add = Marshal.GetDelegateForFunctionPointer<Add>((nint)scanner.CurrentAddress);
        Console.WriteLine($"Found at 0x{scanner.CurrentAddress:X16}; add(2, 3) = {add(2, 3)}");

        using (var session = new HookSession(region))
        {
            // The callback runs before the overwritten instructions and sets the first argument.
            session.BeginTransaction("example").ContextHook("add", HookTarget.Pattern("49 BB 4E 4F 52 4C 41 52 49 4F"),
                context => context.Pointer->RDI = 40);
            Console.WriteLine(session.Commit());
            Console.WriteLine($"Hooked: add(2, 3) = {add(2, 3)}");
        }

        Console.WriteLine($"Unhooked: add(2, 3) = {add(2, 3)}");
    }
}
