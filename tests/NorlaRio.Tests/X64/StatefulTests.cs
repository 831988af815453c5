/*
 * Patches constants inside live machine code and checks what the patched code then returns.
 * ManagedAssemblyImmediate and ManagedAssemblyDisplacement each own one immediate or displacement
 * field of a decoded instruction; the value they write is resolved from owner-keyed overrides
 * ordered by priority then recency, from Push and Pop, whose pushed values take effect over the
 * overrides used here, and from SetValue, which replaces all overrides. Disposing a site writes
 * its original bytes back. ManagedAssemblyMultiValue writes one value through several sites,
 * ManagedAssemblyStateManager tracks sites by name and clears or restores them together, and
 * RVAMemoryValue reads and writes memory at a base address plus a site's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iced.Intel;
using NorlaRio.Core.Memory;
using NorlaRio.Tests.Core;
using NorlaRio.X64.Assembly.Stateful;
using NorlaRio.X64.Memory;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.X64;

public unsafe class StatefulTests
{
    private delegate int ReturnInt();
    private delegate int IntToInt(int value);
    private delegate int LoadInt(int* cells);

    /// <summary>
    /// Labels for the small functions Build emits and for the two data cells the RIP-relative load
    /// reads.
    /// </summary>
    private sealed class Layout
    {
        public Label GetA, GetB, AddFive, Load, RipLoad, NoDisplacement, Invalid, CellA, CellB;
    }

    private static CodeImage Build(out Layout l)
    {
        var a = new Assembler(64);
        l = new Layout { CellA = a.CreateLabel(), CellB = a.CreateLabel() };
        // GetA and GetB are identical, so one can be patched while the other shows the original.
        l.GetA = a.Mark(); a.mov(eax, 0x1000);
        a.ret();
        l.GetB = a.Mark(); a.mov(eax, 0x1000);
        a.ret();
        l.AddFive = a.Mark(); a.add(edi, 5);                     // 83 C7 05: an 8-bit immediate
        a.mov(eax, edi);
        a.ret();
        l.Load = a.Mark(); a.mov(eax, __dword_ptr[rdi + 0x10]);  // 8-bit displacement
        a.ret();
        // Reads CellA through a RIP-relative operand; moving its target to CellB changes the
        // result from 11 to 22.
        l.RipLoad = a.Mark(); a.mov(eax, __dword_ptr[l.CellA]);
        a.ret();
        l.NoDisplacement = a.Mark(); a.mov(eax, __dword_ptr[rdi]);
        a.ret();
        // A byte that does not decode to a valid instruction, for the constructor's rejection
        // check.
        l.Invalid = a.Mark(); a.db(0x06);
        a.Label(ref l.CellA); a.dd(11);
        a.Label(ref l.CellB); a.dd(22);
        return new CodeImage(a);
    }

    /// <summary>
    /// Copies count bytes of code at label, so patched bytes can be compared with a snapshot.
    /// </summary>
    private static byte[] Bytes(CodeImage image, Label label, int count) => new ReadOnlySpan<byte>((void*)image[label], count).ToArray();

    [Fact]
    public void Sites_PatchConstantsOfLiveCodeAndRestoreTheBytesOnDispose()
    {
        using var image = Build(out Layout l);
        ReturnInt getA = image.Function<ReturnInt>(l.GetA), ripLoad = image.Function<ReturnInt>(l.RipLoad);
        LoadInt load = image.Function<LoadInt>(l.Load);
        // cells[i] = 100 + i, so a displacement d off rdi reads 100 + d / 4.
        int* cells = stackalloc int[16];
        for (int i = 0; i < 16; i++)
            cells[i] = 100 + i;
        // mov eax, imm32 (5 bytes) plus ret (1 byte) is the whole of GetA.
        byte[] original = Bytes(image, l.GetA, 6);

        // Operand 1 is the imm32 of mov eax, 0x1000, so OriginalValue is 0x1000 and EncodedBits
        // 32.
        var immediate = new ManagedAssemblyImmediate<int>((nint)image[l.GetA], 1);
        Assert.Equal((0x1000, 32), (immediate.OriginalValue, immediate.EncodedBits));
        // The override lasts until its token is disposed, then the code returns to 0x1000.
        using (immediate.SetOverride(this, 7))
            Assert.Equal(7, getA());
        Assert.Equal(0x1000, getA());
        immediate.SetValue(-5);
        Assert.Equal(-5, getA());
        // Disposing the site rewrites the original six bytes; afterwards it refuses new overrides
        // and reports nothing to clear.
        immediate.Dispose();
        Assert.Equal(original, Bytes(image, l.GetA, 6));
        Assert.Throws<ObjectDisposedException>(() => immediate.SetOverride(this, 1));
        Assert.False(immediate.ClearOverrides(this));

        using (var displacement = new ManagedAssemblyDisplacement<int>((nint)image[l.Load], 1))
        {
            // 0x20 / 4 = 8, so the load reads cells[8] = 108; disposing the site brings back 0x10,
            // which reads cells[4] = 104.
            displacement.SetValue(0x20);
            Assert.Equal(108, load(cells));
        }
        Assert.Equal(104, load(cells));

        // A RIP-relative operand is moved by its absolute target.
        using (var target = new ManagedAssemblyDisplacement<ulong>((nint)image[l.RipLoad], 1))
        {
            // For a RIP-relative operand the site's value is the absolute target, not the raw
            // displacement.
            Assert.True(target.IsRipRelative);
            Assert.Equal(image[l.CellA], target.OriginalValue);
            target.SetValue(image[l.CellB]);
            Assert.Equal(22, ripLoad());
        }
        Assert.Equal(11, ripLoad());
    }

    [Fact]
    public void Overrides_ResolveByPriorityThenRecency()
    {
        using var image = Build(out Layout l);
        ReturnInt get = image.Function<ReturnInt>(l.GetA);
        using var site = new ManagedAssemblyImmediate<int>((nint)image[l.GetA], 1);
        var changes = new List<int>();
        site.ValueChanged += changes.Add;

        var low = site.SetOverride("A", 1);
        var high = site.SetOverride("B", 2, priority: 5);
        site.SetOverride("C", 3, priority: 5, reason: "tie");
        site.SetOverride("B", 4, priority: 5); // an update keeps B's place among the ties
        site.SetOverride("A", 1);
        // B and C tie at priority 5 and C was set after B first was, so C's 3 wins and A at
        // priority 0 comes last; DescribeOverrides lists the entries in that order.
        Assert.Equal((3, 3), (get(), site.CurrentValue));
        Assert.Equal(new[] { "C = 3 (priority 5, tie)", "B = 4 (priority 5)", "A = 1 (priority 0)" }, site.DescribeOverrides());
        Assert.True(site.ClearOverrides("C"));
        Assert.False(site.ClearOverrides("C"));
        Assert.Equal(4, get());
        // Disposing B's token removes B, leaving A = 1; a second Dispose changes nothing.
        high.Dispose();
        high.Dispose();
        Assert.Equal(1, get());

        // Pushed values take effect over A; Pop returns the value in effect after removing the
        // top, and with nothing pushed it returns the current value 1.
        site.Push(50);
        site.Push(60);
        Assert.Equal(60, get());
        Assert.Equal(50, site.Pop());
        Assert.Equal(1, site.Pop());
        Assert.Equal(1, site.Pop());

        // SetValue replaces the whole override layer.
        site.SetOverride("B", 8, priority: 9);
        // A and B are both gone and the one entry left holds 9, so disposing A's old token later
        // has no effect.
        site.SetValue(9);
        Assert.Equal((9, 1), (get(), site.OverrideCount));
        low.Dispose();
        Assert.Equal(9, get());
        // RestoreOriginal removes every entry and writes the original 0x1000 back.
        site.RestoreOriginal();
        Assert.Equal((0x1000, 0), (get(), site.OverrideCount));
        Assert.Empty(site.DescribeOverrides());
        Assert.Equal(new[] { 1, 2, 3, 4, 1, 50, 60, 50, 1, 8, 9, 0x1000 }, changes);
    }

    [Fact]
    public void Sites_RefuseOperandsAndValuesTheyCannotEncode()
    {
        using var image = Build(out Layout l);
        IntToInt addFive = image.Function<IntToInt>(l.AddFive);

        using var small = new ManagedAssemblyImmediate<int>((nint)image[l.AddFive], 1);
        byte[] before = Bytes(image, l.AddFive, 3);
        // add edi, 5 encodes as 83 C7 05, a sign-extended 8-bit immediate, so only -128 to 127
        // fit; 200 is refused before any byte changes.
        Assert.Equal(8, small.EncodedBits);
        Assert.Throws<ArgumentOutOfRangeException>(() => small.SetValue(200));
        Assert.Equal(before, Bytes(image, l.AddFive, 3));
        Assert.Equal((5, 15), (small.CurrentValue, addFive(10)));
        // -1 makes the function return 10 - 1 = 9.
        small.SetValue(-1);
        Assert.Equal(9, addFive(10));

        using var load = new ManagedAssemblyDisplacement<int>((nint)image[l.Load], 1);
        // The load's displacement is also 8 bits: 0x90 = 144 exceeds 127, so the old 0x10 stays.
        Assert.Throws<ArgumentOutOfRangeException>(() => load.SetValue(0x70 + 0x20));
        Assert.Equal(0x10, load.CurrentValue);

        // The instruction holds the value plus the constant offset.
        using var shifted = new ManagedAssemblyImmediate<int>((nint)image[l.GetB], 1, withConstantValueOffset: 0x100);
        Assert.Equal(0xF00, shifted.OriginalValue);
        shifted.SetValue(0x10);
        Assert.Equal(0x110, image.Function<ReturnInt>(l.GetB)());

        nint getA = (nint)image[l.GetA];
        // Address 0 is refused as null, decimal as a type the site cannot hold, and the Invalid
        // byte because it does not decode.
        Assert.Throws<ArgumentNullException>(() => new ManagedAssemblyImmediate<int>(0));
        Assert.Throws<NotSupportedException>(() => new ManagedAssemblyImmediate<decimal>(getA, 1));
        Assert.Throws<ArgumentException>(() => new ManagedAssemblyImmediate<int>((nint)image[l.Invalid]));
        // mov eax, imm32 has two operands: index 2 does not exist and index 0 is a register, not
        // an immediate.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ManagedAssemblyImmediate<int>(getA, 2));
        Assert.Throws<ArgumentException>(() => new ManagedAssemblyImmediate<int>(getA, 0));
        // GetA has no memory operand at all; the RIP-relative load accepted for ulong is refused
        // for int, and [rdi] has no displacement field.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ManagedAssemblyDisplacement<int>(getA, 2));
        Assert.Throws<ArgumentException>(() => new ManagedAssemblyDisplacement<int>(getA, 1));
        Assert.Throws<ArgumentException>(() => new ManagedAssemblyDisplacement<int>((nint)image[l.RipLoad], 1));
        Assert.Throws<ArgumentException>(() => new ManagedAssemblyDisplacement<int>((nint)image[l.NoDisplacement], 1));
    }

    [Fact]
    public void RefusedOverridesPushesAndSetValues_LeaveTheOverrideLayerAsItWas()
    {
        using var image = Build(out Layout l);
        using var site = new ManagedAssemblyImmediate<int>((nint)image[l.AddFive], 1);
        IntToInt addFive = image.Function<IntToInt>(l.AddFive);

        // Each refused call must leave the layer unchanged: no entry from the failed 200, A still
        // 7 after the failed 300, and no pushed token from the failed 400.
        Assert.Throws<ArgumentOutOfRangeException>(() => site.SetOverride("A", 200));
        Assert.Equal(0, site.OverrideCount);
        site.SetOverride("A", 7);
        Assert.Throws<ArgumentOutOfRangeException>(() => site.SetOverride("A", 300));
        Assert.Throws<ArgumentOutOfRangeException>(() => site.Push(400));
        Assert.Equal(new[] { "A = 7 (priority 0)" }, site.DescribeOverrides());
        site.Push(1);
        Assert.Equal(7, site.Pop()); // the refused push left no token on the stack
        // Only A = 7 is left after the pop, so 10 + 7 = 17.
        Assert.Equal(17, addFive(10));

        site.Push(2);
        Assert.Throws<ArgumentOutOfRangeException>(() => site.SetValue(500));
        // The push of 2 still holds: 10 + 2 = 12.
        Assert.Equal(12, addFive(10));
        Assert.Equal(7, site.Pop()); // the push and A both outlived the refused SetValue
        Assert.True(site.ClearOverrides("A"));
        // With nothing left the original immediate 5 returns: 10 + 5 = 15.
        Assert.Equal(15, addFive(10));
    }

    [Fact]
    public void UnsignedSites_OnSignExtendedImmediatesStopAtTheSignedMaximum()
    {
        using var image = Build(out Layout l);
        using var addFive = new ManagedAssemblyImmediate<uint>((nint)image[l.AddFive], 1);
        byte[] before = Bytes(image, l.AddFive, 3);

        // The 8-bit field is sign-extended, so a uint site there tops out at 127; 200 stored as a
        // byte would sign-extend to -56.
        Assert.Throws<ArgumentOutOfRangeException>(() => addFive.SetOverride(this, 200u));
        Assert.Equal(before, Bytes(image, l.AddFive, 3));
        addFive.SetOverride(this, 127u);
        // 10 + 127 = 137.
        Assert.Equal(137, image.Function<IntToInt>(l.AddFive)(10));

        // A plain 32-bit field keeps the whole unsigned range.
        using var getA = new ManagedAssemblyImmediate<uint>((nint)image[l.GetA], 1);
        getA.SetValue(uint.MaxValue);
        // uint.MaxValue writes 0xFFFFFFFF into the imm32, which the int delegate reads as -1.
        Assert.Equal(-1, image.Function<ReturnInt>(l.GetA)());
    }

    [Fact]
    public void MultiValue_WritesOneValueThroughEverySite()
    {
        using var image = Build(out Layout l);
        ReturnInt getA = image.Function<ReturnInt>(l.GetA), getB = image.Function<ReturnInt>(l.GetB);
        var sites = new IAssemblyValueSite<int>[]
        {
            new ManagedAssemblyImmediate<int>((nint)image[l.GetA], 1), new ManagedAssemblyImmediate<int>((nint)image[l.GetB], 1),
        };
        // Both sites patch identical code, so each check reads the same value from getA and getB.
        var group = new ManagedAssemblyMultiValue<int>(sites, "pair");
        var changes = new List<int>();
        group.ValueChanged += changes.Add;

        group.SetValue(3);
        Assert.Equal((3, 3), (getA(), getB()));
        using (group.SetOverride("X", 4, priority: 1))
            Assert.Equal((4, 4), (getA(), getB()));
        group.Push(5);
        Assert.Equal((5, 5), (getA(), getB()));
        // Pop returns 3, the SetValue entry, once the pushed 5 is gone and X has been disposed.
        Assert.Equal(3, group.Pop());
        group.SetOverride("Y", 6);
        // Y and the SetValue entry share priority 0; Y is newer and listed first, and the SetValue
        // entry shows up under the owner Object with the reason SetValue.
        Assert.Equal(new[] { "Y = 6 (priority 0)", "Object = 3 (priority 0, SetValue)" }, group.DescribeOverrides());
        Assert.True(group.ClearOverrides("Y"));
        Assert.False(group.ClearOverrides("Y"));
        Assert.Equal((3, 3), (getA(), getB()));
        group.RestoreOriginal();
        Assert.Equal((0x1000, 0x1000), (getA(), getB()));
        Assert.Equal(new[] { 3, 4, 5, 3, 6, 3, 0x1000 }, changes);

        group.SetValue(7);
        // Dispose restores both sites' original bytes despite the pending 7, empties Sites and
        // refuses later Add calls.
        group.Dispose();
        Assert.Equal((0x1000, 0x1000), (getA(), getB()));
        Assert.Empty(group.Sites);
        Assert.Throws<ObjectDisposedException>(() => group.Add(sites[0]));

        // An empty group pops 0 and reports address 0, but reading CurrentValue or setting an
        // override throws.
        var empty = new ManagedAssemblyMultiValue<int>();
        Assert.Equal((0, (nint)0), (empty.Pop(), empty.InstructionAddress));
        Assert.Throws<InvalidOperationException>(() => empty.CurrentValue);
        Assert.Throws<InvalidOperationException>(() => empty.SetOverride("Z", 1));
    }

    [Fact]
    public void StateManager_TracksSitesByNameAndReleasesThem()
    {
        using var image = Build(out Layout l);
        ReturnInt getA = image.Function<ReturnInt>(l.GetA), getB = image.Function<ReturnInt>(l.GetB);
        var a = new ManagedAssemblyImmediate<int>((nint)image[l.GetA], 1);
        var b = new ManagedAssemblyImmediate<int>((nint)image[l.GetB], 1);
        var manager = new ManagedAssemblyStateManager();

        // exposed: false marks b as internal in the description; a null site is not registered and
        // an empty name throws.
        Assert.True(manager.Register("a", a));
        Assert.True(manager.Register("b", b, exposed: false));
        Assert.False(manager.Register("none", null));
        Assert.Throws<ArgumentException>(() => manager.Register("", a));
        // TryGet succeeds only when the requested value type matches; a mismatch gives false and
        // null, and the untyped form takes any site.
        Assert.True(manager.TryGet("a", out IAssemblyValueSite<int>? typed));
        Assert.Same(a, typed);
        Assert.False(manager.TryGet("a", out IAssemblyValueSite<uint>? otherType));
        Assert.Null(otherType);
        Assert.True(manager.TryGet("b", out IAssemblyValueSite? untyped));
        Assert.Same(b, untyped);
        Assert.False(manager.TryGet("none", out IAssemblyValueSite? _));

        object owner = new();
        a.SetOverride(owner, 1);
        b.SetOverride(owner, 2);
        b.SetOverride("other", 3, priority: 1);
        // Each site line is followed by its overrides, indented, in resolution order.
        Assert.Equal(new[] { $"a: {a}", "    Object = 1 (priority 0)", $"b: {b} (internal)", "    other = 3 (priority 1)", "    Object = 2 (priority 0)" },
            manager.DescribeActiveOverrides());
        // ClearOwner returns how many sites lost an entry: owner had one on a and one on b, so 2;
        // an unknown owner clears 0.
        Assert.Equal(2, manager.ClearOwner(owner));
        Assert.Equal(0, manager.ClearOwner(new object()));
        // b keeps the entry from other, so it still returns 3.
        Assert.Equal((0x1000, 3), (getA(), getB()));
        manager.RestoreAllDefaults();
        Assert.Equal(0x1000, getB());
        Assert.Empty(manager.DescribeActiveOverrides());

        // The last registration under a name wins; the site it displaces is left alone.
        Assert.True(manager.Register("b", a));
        a.SetValue(9);
        // Disposing the manager restores and disposes the sites registered at that moment, here a
        // under both names; the displaced b keeps working.
        manager.Dispose();
        Assert.Equal(0x1000, getA());
        b.SetValue(5);
        Assert.Equal(5, getB());
        b.Dispose();
        Assert.Throws<ObjectDisposedException>(() => a.SetValue(1));
        // After disposal the manager refuses registration and has nothing to unregister.
        Assert.Throws<ObjectDisposedException>(() => manager.Register("c", b));
        Assert.False(manager.Unregister("a"));
    }

    [Fact]
    public void RVAMemoryValue_ResolvesBasePlusTheRvaASiteHolds()
    {
        var asm = new Assembler(64);
        // 0x80 bytes of 0xCC padding put first at offset 0x80 from imageBase and second at 0x84.
        Label imageBase = asm.Mark(); asm.db(Enumerable.Repeat((byte)0xCC, 0x80).ToArray());
        Label first = asm.Mark(); asm.dd(11);
        Label second = asm.Mark(); asm.dd(22);
        // Called with imageBase in rdi this reads first; its displacement is the RVA the site
        // holds.
        Label read = asm.Mark(); asm.mov(eax, __dword_ptr[rdi + 0x80]);
        asm.ret();
        using var image = new CodeImage(asm);
        LoadInt readAt = image.Function<LoadInt>(read);
        int* moduleBase = (int*)image[imageBase];
        using var rva = new ManagedAssemblyDisplacement<int>((nint)image[read], 1);

        // From without live fixes the address at creation, imageBase + 0x80 = first; the live one
        // adds the site's current value each time.
        var atConstruction = RVAMemoryValue<int>.From(rva, image[imageBase]);
        var live = RVAMemoryValue<int>.From(rva, image[imageBase], live: true);
        Assert.Equal((image[first], 11), (atConstruction.Address, atConstruction.Value));

        // After moving the RVA to 0x84 the code and the live value both point at second, while
        // atConstruction still points at first.
        rva.SetValue(0x84);
        Assert.Equal(22, readAt(moduleBase));
        Assert.Equal((image[second], 22), (live.Address, live.Value));
        Assert.Equal(image[first], atConstruction.Address);

        // Writes go to the resolved address: the code now reads 33, and atConstruction's 44 lands
        // in first.
        live.Value = 33;
        Assert.Equal(33, readAt(moduleBase));
        Assert.True(atConstruction.TryWrite(44));
        Assert.True(atConstruction.TryRead(out int written));
        Assert.Equal(44, written);
        // FromAddress needs no site; reading second shows the 33 written through live.
        var direct = RVAMemoryValue<int>.FromAddress(image[second]);
        Assert.True(direct.TryRead(out int value));
        Assert.Equal(33, value);

        // At address 0x10 TryRead and TryWrite return false rather than throw.
        var unmapped = RVAMemoryValue<int>.FromAddress(0x10);
        Assert.False(unmapped.TryWrite(1));
        Assert.False(unmapped.TryRead(out _));
        // A page that cannot be read, and an address that no mapping holds, report false too.
        using (var pages = new PrivatePages())
        {
            pages.Protect(0, MemoryProtection.NoAccess);
            Assert.False(RVAMemoryValue<int>.FromAddress((ulong)pages.Base).TryRead(out _));
        }
        Assert.False(RVAMemoryValue<int>.FromAddress(0xFFFF_8000_0000_0000).TryRead(out _));
        // Address 0 is refused outright, as is a null site.
        Assert.Throws<ArgumentOutOfRangeException>(() => RVAMemoryValue<int>.FromAddress(0));
        Assert.Throws<ArgumentNullException>(() => RVAMemoryValue<int>.From<int>(null!, 1));
        // The site still holds 0x84, so a base of 0 - 0x84 plus 0x84 wraps to address 0, which
        // From refuses.
        Assert.Throws<InvalidOperationException>(() => RVAMemoryValue<int>.From(rva, unchecked(0UL - 0x84)));
    }
}
