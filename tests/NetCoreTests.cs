/*
 * Tests of every job of InetCoreInt, called on a NetCoreInt as the native host calls it. Params is
 * static and shared, so the tests run one at a time. Under wine a process survives only one
 * exception thrown through a reflection call, so the tests tagged Throws run each in a process of
 * their own (see tests/run).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetCore.Tests
{
  public class Sample
  {
    public long N;
    public Sample(long n) { N = n; }
    public static int Twice(int i) { return 2 * i; }
    public void Fail() { throw new InvalidOperationException("member"); }
  }

  public class Hidden
  {
    private Hidden() { }
  }

  public class Thrower
  {
    public Thrower() { throw new InvalidOperationException("ctor"); }
  }

  public struct Pair
  {
    public int A;
  }

  public class NetCoreTests
  {
    readonly InetCoreInt Net = new NetCoreInt();

    /// <summary>
    /// NetCoreInt.Args is static, so it is shared by every instance. xUnit builds a new
    /// NetCoreTests for each test, and this constructor empties the staged list each time. Without
    /// it, arguments left by an earlier test, or by one that threw before they were spent, would be
    /// taken by the next InitClass or CallMember.
    /// </summary>
    public NetCoreTests()
    {
      Net.ClearArgs();
    }

    static object Unk(IntPtr p) { return Marshal.GetObjectForIUnknown(p); }
    static object? Var(IntPtr p) { return Marshal.GetObjectForNativeVariant(p); }

    [Fact]
    public void LoadAndLoadFromMakeTypesFindable()
    {
      Assert.Equal("System.Collections", Net.Load("System.Collections").GetName().Name);
      string path = Path.Combine(AppContext.BaseDirectory, "System.Collections.Specialized.dll");
      Net.LoadFrom(path);
      Assert.Equal("StringCollection", ((Type)Unk(Net.GetNamedType("System.Collections.Specialized.StringCollection"))).Name);
    }

    [Fact]
    public void InitClassUsesTheExactConstructor()
    {
      Net.AddStr("ab");
      Net.AddInt(8);
      // The lowercase name only resolves if type lookup ignores case. The staged string and Int32
      // pick StringBuilder(String, Int32), giving text "ab" and capacity 8. The count of zero
      // afterwards shows InitClass spends what was staged.
      StringBuilder sb = (StringBuilder)Unk(Net.InitClass("system.text.stringbuilder"));
      Assert.Equal("ab", sb.ToString());
      Assert.Equal(8, sb.Capacity);
      Assert.Equal(0, NetCoreInt.Args.ArgCount());
    }

    [Fact]
    public void InitClassFallsBackToCreateInstance()
    {
      Net.AddInt(5);
      // Sample's only constructor takes a long, so the staged Int32 5 matches no constructor
      // exactly and must be converted to reach N = 5L.
      Sample s = (Sample)Unk(Net.InitClass("NetCore.Tests.Sample"));
      Assert.Equal(5L, s.N);
    }

    [Fact]
    public void InitClassGivesTheTypeForStaticAndNoPublicConstructor()
    {
      Assert.Same(typeof(Math), Unk(Net.InitClass("System.Math")));
      // Math is static and Hidden has only a private constructor; for both, InitClass hands back
      // the Type object instead of an instance.
      Assert.Same(typeof(Hidden), Unk(Net.InitClass("NetCore.Tests.Hidden")));
    }

    [Fact]
    public void InitClassOfUnknownNameGivesZeroAndSpendsTheArguments()
    {
      Net.AddInt(1);
      Assert.Equal(IntPtr.Zero, Net.InitClass("No.Such.Type"));
      Assert.Equal(0, NetCoreInt.Args.ArgCount());
    }

    [Fact]
    [Trait("Throws", "1")]
    public void InitClassRethrowsTheConstructorsException()
    {
      InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => Net.InitClass("NetCore.Tests.Thrower"));
      Assert.Equal("ctor", ex.Message);
    }

    [Fact]
    public void GetClassTypeAndGetNamedType()
    {
      Type ty = (Type)Unk(Net.GetClassType(new StringBuilder()));
      Assert.Same(typeof(StringBuilder), ty);
      // Passing a Type returns that same Type, not typeof(Type), so a pointer from GetNamedType
      // can be used as a class type directly.
      Assert.Same(ty, Unk(Net.GetClassType(ty)));
      Assert.Same(typeof(Math), Unk(Net.GetNamedType("system.MATH")));
      Assert.Equal(IntPtr.Zero, Net.GetNamedType("No.Such.Type"));
    }

    [Fact]
    public void GetMemberTypeReportsTheFirstMatch()
    {
      // Names match regardless of case, so "length" finds the Length property. An unmatched name
      // gives 0, which is no MemberTypes value.
      Assert.Equal((int)MemberTypes.Property, Net.GetMemberType(new StringBuilder(), "length"));
      Assert.Equal((int)MemberTypes.Method, Net.GetMemberType(typeof(Sample), "twice"));
      Assert.Equal(0, Net.GetMemberType(typeof(Sample), "none"));
    }

    [Fact]
    public void CallMemberStaticWithStagedArguments()
    {
      Net.AddInt(21);
      // For a static call the Type goes in as both the target and the class type, and Twice takes
      // its argument from the staged list: 2 * 21 = 42.
      Assert.Equal(42, Var(Net.CallMember(typeof(Sample), typeof(Sample), IntPtr.Zero, "Twice", BindingFlags.InvokeMethod)));
      Assert.Equal(0, NetCoreInt.Args.ArgCount());
    }

    [Fact]
    public void CallMemberOnAnInstanceWithValue()
    {
      StringBuilder sb = new StringBuilder("ab");
      using (VariantPtr v = VariantPtr.Create("cd")) {
        Net.CallMember(sb, typeof(StringBuilder), v.IntPtr, "Append", BindingFlags.InvokeMethod);
      }
      using (VariantPtr v = VariantPtr.Create(3)) {
        // Setting Length to 3 cuts "abcd" to "abc". A setter returns nothing, which arrives as an
        // empty VARIANT and reads as null.
        Assert.Null(Var(Net.CallMember(sb, typeof(StringBuilder), v.IntPtr, "length", BindingFlags.SetProperty)));
      }
      Assert.Equal("abc", Var(Net.CallMember(sb, typeof(StringBuilder), IntPtr.Zero, "ToString", BindingFlags.InvokeMethod)));
      Sample s = new Sample(7);
      Assert.Equal(7L, Var(Net.CallMember(s, typeof(Sample), IntPtr.Zero, "n", BindingFlags.GetField)));
    }

    [Fact]
    [Trait("Throws", "1")]
    public void CallMemberRethrowsTheMembersException()
    {
      InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => Net.CallMember(new Sample(1), typeof(Sample), IntPtr.Zero, "Fail", BindingFlags.InvokeMethod));
      Assert.Equal("member", ex.Message);
    }

    [Fact]
    public void EnumeratorWalksResetsAndEndsWithTheEmptyVariant()
    {
      object en = Unk(Net.GetIEnumorator(new List<int> { 1, 2 }));
      Assert.Equal(1, Var(Net.Next(en)));
      Assert.Equal(2, Var(Net.Next(en)));
      // Once the list is exhausted, Next gives an empty VARIANT rather than a zero pointer. Reset
      // then rewinds, so the next item is 1 again.
      Assert.Null(Var(Net.Next(en)));
      Net.Reset(en);
      Assert.Equal(1, Var(Net.Next(en)));
      Assert.Equal(IntPtr.Zero, Net.GetIEnumorator(new StringBuilder()));
    }

    [Fact]
    [Trait("Throws", "1")]
    public void NextGivesAStructThatCannotBeMarshaledAsUnknown()
    {
      object en = Unk(Net.GetIEnumorator(new List<Pair> { new Pair { A = 4 } }));
      IntPtr p = Net.Next(en);
      // The first 16 bits of a VARIANT hold its type tag and the payload starts at byte 8. The
      // boxed Pair therefore comes through as an IUnknown pointer there.
      Assert.Equal((short)VarEnum.VT_UNKNOWN, Marshal.ReadInt16(p));
      Assert.Equal(4, ((Pair)Unk(Marshal.ReadIntPtr(p, 8))).A);
    }

    [Fact]
    public void StagingReturnsIndexesRetagsAndClears()
    {
      // Each Add returns the index of its slot, counted from 0 after ClearArgs. With three slots
      // (0 to 2), ChangeType returns the retagged index, or -1 for an unknown type name or for
      // index 3.
      Assert.Equal(0, Net.AddBool(1));
      Assert.Equal(1, Net.AddDouble(2.5));
      Assert.Equal(2, Net.AddArrayI4(new[] { 1, 2 }));
      Assert.Equal(1, Net.ChangeType("system.single", 1));
      Assert.Equal(-1, Net.ChangeType("No.Such.Type", 0));
      Assert.Equal(-1, Net.ChangeType("System.Int64", 3));
      Net.ClearArgs();
      Assert.Equal(0, NetCoreInt.Args.ArgCount());
      Net.AddInt(5);
      // Retagging the Int32 5 as Int64 lets it match Sample(long).
      Net.ChangeType("System.Int64", 0);
      Assert.Equal(5L, ((Sample)Unk(Net.InitClass("NetCore.Tests.Sample"))).N);
    }

    [Fact]
    public void VariantPtrCreateAndDispose()
    {
      VariantPtr v = VariantPtr.Create("text");
      Assert.Equal("text", Var(v.IntPtr));
      v.Dispose();
      Assert.Equal(IntPtr.Zero, v.IntPtr);
    }
  }
}
