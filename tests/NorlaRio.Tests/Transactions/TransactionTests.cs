/*
 * Assembles five copies of a 64-bit add function and one caller into a CodeImage, then drives
 * HookTransaction and HookSession against that image and checks each hook by calling the patched
 * code. Every function begins with mov r11 and a marker unique to its slot, so Pattern can find it
 * by its first ten bytes, while Address and Function turn a slot into its real address or a
 * callable delegate. Each test opens a transaction through Begin, or a session over the image's
 * ScanRegion, registers hooks and commits. It then checks return values, failure records, and what
 * Dispose, Disable and Enable leave behind. xUnit builds a new instance per test, so every test
 * gets a fresh image, which Dispose frees.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Iced.Intel;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Memory.Scanners;
using NorlaRio.X64.Extensions;
using NorlaRio.X64.Hooks;
using NorlaRio.X64.Hooks.Transaction;
using NorlaRio.Tests.Hooks;
using NorlaRio.Tests.X64;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.Transactions;

/// <summary>
/// Functions "long f(long a, long b) => a + b", each behind its own marker constant, and a caller
/// of function 1, assembled into one image that a ScanRegion covers.
/// </summary>
public sealed unsafe class TransactionTests : IDisposable
{
    /// <summary>
    /// Slot index of the caller; slots 0 to 4 hold the add functions, which is why _functions has
    /// six labels.
    /// </summary>
    private const int Caller = 5;

    private readonly Label[] _functions = new Label[6];
    private readonly CodeImage _image;

    public TransactionTests()
    {
        var asm = new Assembler(64);
        // Each function is mov r11, marker (10 bytes), mov rax, rdi (3), add rax, rsi (3), ret.
        // The add therefore sits 13 bytes in, and under the System V convention, where a and b
        // arrive in rdi and rsi, the result is a + b.
        for (int slot = 0; slot < Caller; slot++)
        {
            _functions[slot] = asm.Mark();
            // The marker load does not affect the result; it only gives each function a byte
            // sequence unique to its slot.
            asm.mov(r11, Marker(slot));
            asm.mov(rax, rdi);
            asm.add(rax, rsi);
            asm.ret();
        }

        // mov r11, marker; sub rsp, 8; call f1; add rsp, 8; ret: the CALL sits 14 bytes into the match.
        _functions[Caller] = asm.Mark();
        asm.mov(r11, Marker(Caller));
        // At entry rsp is 8 past a 16-byte boundary, so subtracting 8 aligns it for the call. The
        // 4-byte sub after the 10-byte marker load puts the CALL at offset 14.
        asm.sub(rsp, 8);
        asm.call(_functions[1]);
        asm.add(rsp, 8);
        asm.ret();
        // The labels stay valid after assembling, and the _image indexer maps each one to its
        // address in the pool block.
        _image = new CodeImage(asm);
    }

    public void Dispose() => _image.Dispose();

    /// <summary>
    /// For slot 2 this is 0x5A5A5A5A10203042: the high half is shared and only the low half varies
    /// by slot.
    /// </summary>
    private static ulong Marker(int slot) => 0x5A5A5A5A00000000UL | (uint)(0x10203040 + slot);

    /// <summary>
    /// Builds the AOB text of the marker load: 49 BB is mov r11, imm64, followed by the marker in
    /// little-endian order, so slot 2 gives "49 BB 42 30 20 10 5A 5A 5A 5A".
    /// </summary>
    private static string Pattern(int slot) => string.Join(' ', new byte[] { 0x49, 0xBB }.Concat(BitConverter.GetBytes(Marker(slot))).Select(b => b.ToString("X2")));

    private ulong Address(int slot) => _image[_functions[slot]];

    private Fn2 Function(int slot) => _image.Function<Fn2>(_functions[slot]);

    /// <summary>
    /// Every test transaction scans the image's region and is labelled "test"; options fall back to
    /// HookTransactionOptions.Default.
    /// </summary>
    private HookTransaction Begin(HookTransactionOptions? options = null) => new(_image.Region, null, options ?? HookTransactionOptions.Default, "test");

    /// <summary>The inline generator adds 100 to the first argument, then runs what it overwrote.</summary>
    private static void AddHundred(Assembler asm, ReadOnlySpan<Instruction> instructions, ulong returnAddress)
    {
        // rdi carries the first argument, so f(1, 2) becomes 101 + 2 = 103 once the instructions
        // the hook displaced run after it.
        asm.add(rdi, 100);
        asm.AddInstructions(instructions.ToArray());
    }

    /// <summary>
    /// A new patch is built on each access. The predicate picks add rax, rsi, and the generator
    /// emits sub rax, rsi while suppressing the original, so the clone returns a - b, for example 5
    /// - 3 = 2.
    /// </summary>
    private static FunctionClonePatch SubtractInsteadOfAdd => new()
    {
        Predicate = instruction => instruction.Mnemonic == Mnemonic.Add && instruction.Op1Register == Register.RSI,
        Generator = (Assembler asm, Instruction original, ref bool suppressOriginal) => { asm.sub(rax, rsi); suppressOriginal = true; },
    };

    [Fact]
    public void Commit_InstallsEachKindAgainstEachTargetKindAndDisposeRemovesThem()
    {
        var transaction = Begin();
        var inline = transaction.Inline("inline", HookTarget.Pattern(Pattern(0)), AddHundred);
        // RelativeCall reads the CALL 14 bytes into the caller's match and hooks its target, slot
        // 1. Setting RSI to 7 makes f(1, 2) return 1 + 7 = 8 even when slot 1 is called directly.
        var context = transaction.ContextHook("context", HookTarget.RelativeCall(Pattern(Caller), 14), ctx => ctx.Pointer->RSI = 7);
        var clone = transaction.CloneHook("clone", HookTarget.Absolute(Address(2)), new[] { SubtractInsteadOfAdd });
        // The offset points at Address(3) + 13, the add rax, rsi. Its 3 bytes are replaced by the
        // 3-byte sub rax, rsi, so f(5, 3) returns 2.
        var patch = transaction.AssemblyPatch("patch", HookTarget.ModuleOffset(Address(3) - _image.Address + 13), (asm, _) => asm.sub(rax, rsi), 3);
        DetourHandle<Fn2>? detour = null;
        // detour is assigned before Commit runs, so the callback can reach its own Original
        // through the captured variable; the result is (1 + 2) * 10 = 30.
        detour = transaction.Detour<Fn2>("detour", HookTarget.Pattern(Pattern(4)), (a, b) => detour!.Hook.Original(a, b) * 10);

        var result = transaction.Commit();

        Assert.Empty(result.Failures);
        Assert.Equal(5, result.Hooks.Count);
        Assert.Equal(TransactionState.Committed, transaction.State);
        Assert.Equal(Address(0), inline.Address);
        Assert.Equal(Address(1), context.Address);
        Assert.Equal(Address(2), clone.Address);
        Assert.Equal(Address(3) + 13, patch.Address);
        Assert.Equal(Address(4), detour.Address);
        Assert.Equal("detour", detour.Hook.Name);
        Assert.Equal(103, Function(0)(1, 2));
        Assert.Equal(8, Function(1)(1, 2));
        Assert.Equal(2, Function(2)(5, 3));
        Assert.Equal(2, Function(3)(5, 3));
        Assert.Equal(30, Function(4)(1, 2));

        // Disposing a transaction that owns its hooks removes every one of them, so each slot
        // returns 5 + 3 = 8 again.
        transaction.Dispose();
        for (int slot = 0; slot < 5; slot++)
            Assert.Equal(8, Function(slot)(5, 3));
    }

    [Fact]
    public void Dispose_LeavesHooksWhenTheTransactionDoesNotOwnThem()
    {
        // With OwnsHooks off, the transaction's Dispose leaves the installed hook in place; only
        // disposing the handle's own Hook removes it.
        var transaction = Begin(HookTransactionOptions.Default with { OwnsHooks = false });
        var inline = transaction.Inline("inline", HookTarget.Pattern(Pattern(0)), AddHundred);
        transaction.Commit();
        transaction.Dispose();

        Assert.Equal(103, Function(0)(1, 2));
        inline.Hook.Dispose();
        Assert.Equal(3, Function(0)(1, 2));
    }

    [Fact]
    public void Detour_CallsThroughOriginalDisablesAndGoesThroughTheIntermediary()
    {
        // The factory's stub counts each call routed through the detour. The count stays at 1
        // while the hook is disabled and reaches 2 only after Enable.
        var factory = new CountingIntermediary();
        using var transaction = Begin();
        DetourHandle<Fn2>? detour = null;
        detour = transaction.Detour<Fn2>("detour", HookTarget.Absolute(Address(0)), (a, b) => detour!.Hook.Original(a, b) + 1000, factory);
        transaction.Commit();

        Assert.Equal(1003, Function(0)(1, 2));
        Assert.Equal(1, factory.Calls);
        detour.Hook.Disable();
        Assert.Equal(3, Function(0)(1, 2));
        detour.Hook.Enable();
        Assert.Equal(1003, Function(0)(1, 2));
        Assert.Equal(2, factory.Calls);
        factory.Dispose();
    }

    [Fact]
    public void ThrowOnAccess_CommitsTheRestAndRejectedHandlesThrow()
    {
        // Under these options one failing hook does not stop the others. Commit installs "good"
        // and records four failures, each with the phase it failed in; RefusingBackend makes the
        // detour fail only at Enable.
        using var transaction = Begin(HookTransactionOptions.Default with { Backend = new RefusingBackend() });
        var good = transaction.Inline("good", HookTarget.Pattern(Pattern(0)), AddHundred);
        // These bytes do not occur in the image, so resolving fails.
        var missing = transaction.Inline("missing", HookTarget.Pattern("DE AD BE EF 01 02 03"), AddHundred);
        // Offset 10 of slot 1's match is mov rax, rdi, not a CALL, so the RelativeCall target
        // fails to resolve.
        var notACall = transaction.Inline("notACall", HookTarget.RelativeCall(Pattern(1), 10), AddHundred);
        // The 3-byte sub rax, rsi is given a size of 1 here, unlike the 3 in the patch that
        // succeeds, and it fails while preparing.
        var tooLarge = transaction.AssemblyPatch("tooLarge", HookTarget.Absolute(Address(2)), (asm, _) => asm.sub(rax, rsi), 1);
        var refused = transaction.Detour<Fn2>("refused", HookTarget.Absolute(Address(3)), (a, b) => 0);

        var result = transaction.Commit();

        Assert.Equal(new[]
            {
                ("missing", HookFailurePhase.Resolving), ("notACall", HookFailurePhase.Resolving),
                ("tooLarge", HookFailurePhase.Preparing), ("refused", HookFailurePhase.Installing),
            },
            result.Failures.Select(f => (f.Name, f.Phase)));
        Assert.Contains("Expected a direct relative CALL", result.Failures[1].Message);
        Assert.Equal(103, Function(0)(1, 2));
        Assert.Equal(Address(0), good.Address);
        // Reading Hook or Address on a rejected handle throws HookTransactionException, which
        // carries the hook's name.
        Assert.Equal("missing", Assert.Throws<HookTransactionException>(() => missing.Hook).HookName);
        Assert.Throws<HookTransactionException>(() => notACall.Address);
        Assert.Throws<HookTransactionException>(() => tooLarge.Hook);
        Assert.Throws<HookTransactionException>(() => refused.Hook);
    }

    [Fact]
    public void Atomic_AFailureThrowsAndDisablesTheHooksAlreadyInstalled()
    {
        // In Atomic mode the refused detour makes Commit throw and rolls back "good", which was
        // already installed. Slot 0 returns 3 again, and its handle then throws
        // InvalidOperationException rather than HookTransactionException.
        using var transaction = Begin(HookTransactionOptions.Default with { FailureMode = TransactionFailureMode.Atomic, Backend = new RefusingBackend() });
        var good = transaction.Inline("good", HookTarget.Pattern(Pattern(0)), AddHundred);
        transaction.Detour<Fn2>("refused", HookTarget.Absolute(Address(1)), (a, b) => 0);

        var error = Assert.Throws<HookTransactionException>(() => transaction.Commit());

        Assert.Equal("refused", error.HookName);
        Assert.Equal(TransactionState.RolledBack, transaction.State);
        Assert.Equal(3, Function(0)(1, 2));
        Assert.Throws<InvalidOperationException>(() => good.Hook);
    }

    [Fact]
    public void InstallOnCommit_FalsePreparesHooksThatAreEnabledLater()
    {
        // With InstallOnCommit off, Commit only prepares the hook, and the code stays unchanged
        // until Enable.
        using var transaction = Begin(HookTransactionOptions.Default with { InstallOnCommit = false });
        var inline = transaction.Inline("inline", HookTarget.Pattern(Pattern(0)), AddHundred);
        transaction.Commit();

        Assert.Equal(3, Function(0)(1, 2));
        inline.Hook.Enable();
        Assert.Equal(103, Function(0)(1, 2));
    }

    [Fact]
    public void AobCache_ASecondSessionResolvesFromTheFile()
    {
        // A fresh file name per run keeps cached offsets from other runs out.
        var path = Path.Combine(Path.GetTempPath(), $"norlario-{Guid.NewGuid():N}.json");
        var options = HookTransactionOptions.Default with { AobCache = new AobCacheOptions(path) };
        try
        {
            using (var first = new HookSession(_image.Region, null, options))
            {
                first.BeginTransaction().Inline("inline", HookTarget.Pattern(Pattern(0)), AddHundred);
                first.Commit();
            }

            Assert.True(File.Exists(path));
            // The marker is gone, so only the cache can place the hook.
            CodePatch.Write(Address(0) + 2, new byte[] { 0, 0 });
            // The second session gets a new options instance with the same path, so it can place
            // the hook only from what the first session wrote to the file.
            using var second = new HookSession(_image.Region, null, options with { AobCache = new AobCacheOptions(path) });
            var inline = second.BeginTransaction().Inline("inline", HookTarget.Pattern(Pattern(0)), AddHundred);
            second.Commit();

            Assert.Equal(Address(0), inline.Address);
            Assert.Equal(103, Function(0)(1, 2));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Session_CommitsTransactionsAsOneBatchAndUndoesThem()
    {
        // A session gathers hooks from several transactions and commits them as one batch.
        var session = new HookSession(_image.Region);
        session.BeginTransaction("a").Inline("a", HookTarget.Pattern(Pattern(0)), AddHundred);
        session.BeginTransaction("b").CloneHook("b", HookTarget.Pattern(Pattern(1)), new[] { SubtractInsteadOfAdd });

        var result = session.Commit();

        Assert.Same(result, session.Result);
        Assert.Equal(2, result.Registered);
        Assert.Equal(2, session.Hooks.Count);
        Assert.Equal(103, Function(0)(1, 2));
        Assert.Equal(2, Function(1)(5, 3));
        // A second Commit finds nothing new to register.
        Assert.Equal(0, session.Commit().Registered);

        session.DisableAll();
        Assert.Equal(3, Function(0)(1, 2));
        Assert.Equal(8, Function(1)(5, 3));
        // One hook is enabled again before Dispose, and slot 0 still returns 1 + 2 = 3 afterwards.
        session.Hooks[0].Enable();
        session.Dispose();
        Assert.Equal(3, Function(0)(1, 2));
        Assert.Throws<ObjectDisposedException>(() => session.BeginTransaction());
    }

    [Fact]
    public void ExportTarget_ResolvesThroughTheModuleHandle()
    {
        // libc.so.6 is loaded by name, so this test needs a system that has that Linux library.
        var libc = NativeLibrary.Load("libc.so.6");
        // InstallOnCommit is off, so getpid is only resolved and prepared, never patched in the
        // shared C library.
        using var transaction = Begin(HookTransactionOptions.Default with { InstallOnCommit = false });
        var patch = transaction.AssemblyPatch("getpid", HookTarget.Export("getpid", libc), (asm, _) => asm.nop(), 1);
        var missing = transaction.AssemblyPatch("missing", HookTarget.Export("no_such_export_here", libc), (asm, _) => asm.nop(), 1);

        var result = transaction.Commit();

        Assert.Equal((ulong)NativeLibrary.GetExport(libc, "getpid"), patch.Address);
        // Only the missing export fails, with a message starting "Export not found".
        Assert.StartsWith("Export not found", Assert.Single(result.Failures).Message);
    }

    /// <summary>Backend whose detours fail when they are enabled.</summary>
    private sealed class RefusingBackend : IHookBackend
    {
        /// <summary>
        /// Every detour this backend creates throws from Enable, which shows up as an Installing
        /// failure.
        /// </summary>
        public IDetour<TFunction> CreateDetour<TFunction>(ref DetourRequest<TFunction> request) where TFunction : Delegate
            => new RefusingDetour<TFunction>(request.Name);

        private sealed class RefusingDetour<TFunction>(string name) : IDetour<TFunction>, IDisposable where TFunction : Delegate
        {
            public string Name => name;
            public TFunction Original => throw new NotSupportedException();
            public void Enable() => throw new InvalidOperationException("refused");
            public void Disable() { }
            public void Dispose() { }
        }
    }

    /// <summary>A stub that counts its calls in its own memory before it jumps on to the callback.</summary>
    private sealed class CountingIntermediary : IDetourIntermediaryFactory, IDisposable
    {
        /// <summary>
        /// An 8-byte zeroed native counter gives the stub a fixed address to increment.
        /// </summary>
        private readonly long* _count = (long*)NativeMemory.AllocZeroed(8);
        private NorlaRio.X64.Assembly.ExecutableFunction? _stub;

        public long Calls => *_count;

        public ulong CreateIntermediary(ulong targetAddress, ulong callbackAddress)
        {
            // The stub uses rax as scratch, which leaves the rdi and rsi arguments intact. It
            // increments the counter and jumps rather than calls, so the callback returns directly
            // to whoever called the stub.
            _stub = NorlaRio.X64.Assembly.ExecutableFunction.Create(asm =>
            {
                asm.mov(rax, (ulong)_count);
                asm.inc(__qword_ptr[rax]);
                asm.mov(rax, callbackAddress);
                asm.jmp(rax);
            });
            return (ulong)_stub.Address;
        }

        public void Dispose()
        {
            // The stub is freed before the counter it writes to.
            _stub?.Dispose();
            NativeMemory.Free(_count);
        }
    }
}
