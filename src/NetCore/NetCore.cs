/*
 * Creates .NET objects by type name for a native COM host and returns them as raw IUnknown
 * pointers, using constructor arguments the host has staged one call at a time. The Add methods
 * push each value and its runtime type into static lists in Params. InitClass drains both lists,
 * finds the type among the assemblies already loaded, and picks a matching constructor, so the
 * type's assembly must be loaded, for example through Load or LoadFrom, before InitClass or
 * GetNamedType can find it. Other members report types and members, or step through any
 * IEnumerable and write each item as a native VARIANT into unmanaged memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;

namespace NetCore
{
  [Guid(NetCoreGuids.NetCoreClass)]
  [ComVisible(true)]
  public partial class NetCoreInt : InetCoreInt
  {
    /// <summary>
    /// Mirrors the head of a native VARIANT: a two-byte type tag, three reserved shorts, then a
    /// pointer at offset 8. Writing it over a buffer yields a variant whose payload is an interface
    /// pointer.
    /// </summary>
    public struct ComVariant
    {
      public short vt;
      public short reserve1;
      public short reserve2;
      public short reserve3;
      public nint punkVal;
    }

    internal enum HRESULT : Int32
    {
      S_OK = 0
    }


    /// <summary>
    /// Static, so it is shared by every NetCoreInt instance: arguments staged through one object
    /// are consumed by the next InitClass on any object.
    /// </summary>
    public static Params Args = new Params();
    /// <summary>
    /// Used for member lookup. It finds static or instance and public or private members, including
    /// inherited static ones, and matches the name without regard to case.
    /// </summary>
    internal static BindingFlags BindAll = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy;
    /// <summary>
    /// Constructor search flags: instance constructors of any visibility.
    /// </summary>
    internal static BindingFlags BindCreate = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.CreateInstance;

    #region InetCoreInt Interface Methods

    /// <summary>
    /// Resolves the assembly by name; once it is loaded, its types become visible to the scans in
    /// GetTypeAssembly and FindType.
    /// </summary>
    Assembly InetCoreInt.Load(string Name)
    {
      return Assembly.Load(Name);
    }

    Assembly InetCoreInt.LoadFrom(string Name)
    {
      return Assembly.LoadFrom(Name);
    }

    /// <summary>
    /// Returns an AddRef'd IUnknown for a new instance, or for the Type itself when it is not
    /// constructed this way, or zero when no loaded assembly defines the name.
    /// </summary>
    IntPtr InetCoreInt.InitClass(string ClassName)
    {
      IntPtr ret = IntPtr.Zero;
      Object? obj = null;
      Type? ClassType = null;
      // Both lists are drained here, before the type lookup, so staged arguments are spent even
      // when the call returns zero.
      Object?[] aArgs = Args.GetArgs();
      Type[] aTypes = Args.GetTypes();
      bool Done = true;
      Assembly? asm = GetTypeAssembly(ClassName, out ClassType);
      if (asm is null) {
        return ret;
      }
      if ( ClassType != null ) {
        // Abstract types, static classes included, cannot be instantiated, so the Type object is
        // handed back instead.
        if ( ClassType.IsAbstract ) {
          obj = ClassType;
          Done = false;
        }
        else if ( ClassType != null ) {
          // A class called with no staged arguments, or a value type with exactly one, that has no
          // public constructor is also returned as its Type. For example, a class with only
          // private constructors and zero staged arguments gives its Type.
          if ( (ClassType.IsValueType && (aArgs.Length == 1)) || ( ClassType.IsClass && (aArgs.Length == 0))) {
            if (ClassType.GetConstructors().Length == 0) {
              obj = ClassType;
              Done = false;
            }
          }
        }
      }
      if (Done) {
        // Try to get a Ctor()
        // We have the ClassType and the Args
        if (ClassType != null) {
          // Needs an exact match on the staged types in order; for example, AddInt(5) then
          // AddStr("a") looks for a constructor taking (Int32, String).
          ConstructorInfo? cinfo = ClassType.GetConstructor(BindCreate, aTypes);
          if (cinfo != null) {
            try {
              obj = cinfo.Invoke(BindCreate, Type.DefaultBinder, aArgs, null);
            } catch (Exception InvocationEx) {
              Exception? ie = InvocationEx.InnerException;
              if (ie != null) {
                throw ie;
              } else {
                throw;
              }
            }
            // Done stays true only if the constructor produced nothing, which sends control to the
            // fallback below.
            Done = obj is null;
          }
        }
        if (Done) {
          // This fallback runs when no exact signature matched. CreateInstance ignores case in the
          // name and lets the default binder choose a constructor from the argument values. A null
          // result leads to a zero return.
          obj = asm.CreateInstance(ClassName, true, BindCreate, null, aArgs, null, null);
        }
      }
      if ( obj != null )
      {
        // The returned pointer carries a reference that the host must release.
        ret = Marshal.GetIUnknownForObject(obj);
      }
      return ret;
    }

    /// <summary>
    /// Uses the same case-insensitive scan as InitClass but returns the Type object's IUnknown, or
    /// zero if the name is not found, and leaves staged arguments alone.
    /// </summary>
    IntPtr InetCoreInt.GetNamedType(string ClassName)
    {
      IntPtr ret = IntPtr.Zero;
      Type? tyObj = null;
      GetTypeAssembly(ClassName, out tyObj);
      if ( tyObj != null )
        ret = Marshal.GetIUnknownForObject( tyObj );
      return ret;
    }

    /// <summary>
    /// A Type passed in is returned as it is rather than as its own runtime type, so calling this
    /// on its own result gives the same type. A null argument gives zero.
    /// </summary>
    IntPtr InetCoreInt.GetClassType(object ClassObj)
    {
      IntPtr ret = IntPtr.Zero;
      if ( ClassObj != null )
      {
        Object? obj = null;
        if ( ClassObj is Type )
          obj = ClassObj;
        else
          obj = ClassObj.GetType();
        if ( obj != null )
          ret = Marshal.GetIUnknownForObject( obj );
      }
      return ret;
    }

    /// <summary>
    /// Returns the MemberTypes value of the first member whose name matches, or 0 when none does.
    /// For example, asking for "count" on a type with a property Count gives 16 (Property); for
    /// overloads only the first is reported.
    /// </summary>
    int InetCoreInt.GetMemberType(object ClassObj, string MemName)
    {
      Type? ty;
      if ( ClassObj is Type )
        ty = (Type)ClassObj;
      else
        ty = ClassObj.GetType();
      int ret = 0;
      if ( ty != null )
      {
        MemberInfo[] meminfos = ty.GetMember( MemName, BindAll );
        if ( meminfos.Length > 0 )
          ret = (int)meminfos[0].MemberType;
      }
      return ret;
    }

    /// <summary>
    /// Returns zero when the object is not IEnumerable; otherwise it returns a fresh enumerator
    /// that the host passes to Next and Reset.
    /// </summary>
    IntPtr InetCoreInt.GetIEnumorator(object ClassObj)
    {
      IntPtr ret = IntPtr.Zero;
      object? enumObj = null;
      IEnumerable? enumable = ClassObj as IEnumerable;
      if ( enumable != null ) {
        enumObj = enumable.GetEnumerator();
        if ( enumObj != null ) {
          ret = Marshal.GetIUnknownForObject(enumObj);
        }
      }
      return ret;
    }

    /// <summary>
    /// Advances the enumerator and returns the current item as a VARIANT in CoTaskMem memory. After
    /// the last item nxt stays null, so the end of the sequence reaches the host as the variant
    /// made from null.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Struct)]
    IntPtr InetCoreInt.Next(object EnumObj)
    {
      Object? nxt = null;
      IEnumerator? ee = (IEnumerator) EnumObj;
      if ( ee != null && ee.MoveNext() ) {
        nxt = ee.Current;
      }
      return ObjectAsVariantPtr(nxt);
    }

    /// <summary>
    /// Enumerators that do not support Reset, such as those produced by C# iterators, throw from
    /// here.
    /// </summary>
    void InetCoreInt.Reset(object EnumObj)
    {
      IEnumerator? ee = (IEnumerator) EnumObj;
      if ( ee != null ) {
        ee.Reset();
      }
    }

    /// <summary>
    /// Reaches member MemName of ClassType with BindType and BindAll, on ClassObj, or statically when
    /// ClassObj is that Type itself. The staged arguments are drained as InitClass drains them, and a
    /// non-zero Value is read as a native VARIANT and passed as one more, last argument.
    /// </summary>
    IntPtr InetCoreInt.CallMember(object ClassObj, object ClassType, IntPtr Value, string MemName, BindingFlags BindType)
    {
      Type ty = (Type)ClassType;
      List<Object?> aArgs = new List<Object?>(Args.GetArgs());
      Args.GetTypes();
      if ( Value != IntPtr.Zero ) {
        aArgs.Add(Marshal.GetObjectForNativeVariant(Value));
      }
      Object? target = ( ClassObj == ClassType ) ? null : ClassObj;
      Object? obj = null;
      try {
        obj = ty.InvokeMember(MemName, BindType | BindAll, null, target, aArgs.ToArray());
      } catch (TargetInvocationException InvocationEx) {
        Exception? ie = InvocationEx.InnerException;
        if (ie != null) {
          throw ie;
        } else {
          throw;
        }
      }
      return ObjectAsVariantPtr(obj);
    }
    #endregion // InetCoreInt Interface Methods

    /// <summary>
    /// Writes retObj as a native VARIANT into a new 32-byte CoTaskMem block and returns it. The
    /// block is not freed here, so ownership passes to the caller.
    /// </summary>
    internal IntPtr ObjectAsVariantPtr(Object? retObj)
    {
      bool WrapAsUnknown = false;
      IntPtr ret = Marshal.AllocCoTaskMem(32);
      try {
        Marshal.GetNativeVariantForObject(retObj, ret);
      } catch (Exception ex) {
        // Only value types get the fallback; for a reference type the block is freed and the
        // failure propagates to the caller.
        if ((retObj != null) && retObj.GetType().IsValueType) {
          WrapAsUnknown = true;
        } else {
          Marshal.FreeCoTaskMem(ret);
          throw ex;
        }
      }
      // For example, a user struct that standard marshaling cannot express is boxed and handed
      // over as VT_UNKNOWN (13), with its IUnknown at offset 8.
      if (WrapAsUnknown && retObj != null) {
        IntPtr iunk = Marshal.GetIUnknownForObject(retObj);
        ComVariant cmv;
        cmv.vt = (short)VarEnum.VT_UNKNOWN;
        cmv.reserve1 = 0; cmv.reserve2 = 0; cmv.reserve3 = 0;
        cmv.punkVal = iunk;
        // The hand-built variant overwrites the start of the buffer.
        Marshal.StructureToPtr<ComVariant>(cmv, ret, false);
        // It's not going to be marshalled correctly, so make it an IUnknown
      }
      return ret;
    }

    /// <summary>
    /// Scans loaded assemblies in the order the domain lists them and returns the first
    /// case-insensitive match for a full type name, or null.
    /// </summary>
    internal System.Type? FindType(string TypeName)
    {
      Type? ret = null;
      foreach (Assembly asm in Thread.GetDomain().GetAssemblies())
      {
        ret = asm.GetType(TypeName, false, true);
        if (ret != null)
          break;
      }
      return ret;
    }

    /// <summary>
    /// Does the same scan as FindType but also returns the defining assembly, which InitClass needs
    /// for its CreateInstance fallback.
    /// </summary>
    internal Assembly? GetTypeAssembly(string ClassName, out Type? ClassType)
    {
      // Set the Type of the Class.
      foreach ( Assembly asm in Thread.GetDomain().GetAssemblies() )
      {
        Type? ty = asm.GetType(ClassName, false, true);
        if (ty != null) {
          ClassType = ty;
          return asm;
        }
      }
      ClassType = null;
      return null;
    }

    #region AddArgs
    /// <summary>
    /// The int is stored boxed as Int32, so the staged type is Int32, not Boolean.
    /// </summary>
    int InetCoreInt.AddBool(int i)
    {
       return Args.AddArg(i);
    }

    /// <summary>
    /// Staged as SByte.
    /// </summary>
    int InetCoreInt.AddChar(sbyte i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddShort(short i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddInt(int i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddInt64(long i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddByte(byte i)
    {
      return Args.AddArg(i);
    }

    /// <summary>
    /// Staged as UInt16, not Char.
    /// </summary>
    int InetCoreInt.AddWChar(ushort i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddUint(uint i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddUint64(ulong i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddFloat(float i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddDouble(double i)
    {
      return Args.AddArg(i);
    }

    /// <summary>
    /// Unlike AddBool, this stages a real Boolean.
    /// </summary>
    int InetCoreInt.AddVarBool( bool i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddStr(string i)
    {
      return Args.AddArg(i);
    }

    /// <summary>
    /// Stages the same String type as AddStr.
    /// </summary>
    int InetCoreInt.AddWStr(string i)
    {
      return Args.AddArg(i);
    }

    /// <summary>
    /// The staged type is the runtime type of whatever the variant marshaled into; a null variant
    /// stages nothing.
    /// </summary>
    int InetCoreInt.AddVariant(object i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddDecimal(Decimal i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddDate(DateTime i)
    {
      return Args.AddArg(i);
    }

    /// <summary>
    /// Stages a Decimal, exactly like AddDecimal, so constructor lookup cannot tell the two apart.
    /// </summary>
    int InetCoreInt.AddCurrnecy(Decimal i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddIUnk(Object i)
    {
      return Args.AddArg(i);
    }

    /// <summary>
    /// The array adders stage the marshaled array, and its type becomes the parameter type sought;
    /// for example, AddArrayI2 stages an Int16[].
    /// </summary>
    int InetCoreInt.AddArrayI2(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayI4(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayR4(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayR8(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayCY(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayDATE(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayBSTR(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayDISPATCH(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayBOOL(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayVARIANT(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayUNKNOWN(System.Array i)
    {
      return Args.AddArg( i );
    }

    int InetCoreInt.AddArrayDECIMAL(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayI1(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayUI1(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayUI2(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayUI4(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayI8(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayUI8(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayINT(System.Array i)
    {
      return Args.AddArg(i);
    }

    int InetCoreInt.AddArrayUINT(System.Array i)
    {
      return Args.AddArg(i);
    }
    #endregion

    /// <summary>
    /// Retags the staged argument at nIndex with a type resolved by full name. Returns -1 if the
    /// name is unknown or the index is out of range. Only the type list changes, so this steers
    /// which constructor GetConstructor picks while the stored value stays as added.
    /// </summary>
    int InetCoreInt.ChangeType(string TypeName, int nIndex)
    {
       Type? ty = FindType(TypeName);
       if (ty != null ) {
         return Args.ChangeType(ty, nIndex);
       } else {
         return -1;
       }
    }

    /// <summary>
    /// Drops every staged argument and type, for example to abandon a partly staged call.
    /// </summary>
    void InetCoreInt.ClearArgs()
    {
      Args.ClearAll();
    }

  } // Class NetCoreInt

  public sealed partial class VariantPtr : IDisposable
  {
    /// <summary>
    /// Keeps the managed object alongside the native variant made from it.
    /// </summary>
    public readonly Object obj = null;
    public IntPtr IntPtr = IntPtr.Zero;
    private VariantPtr(Object o, IntPtr ptr)
    {
      this.obj = o;
      this.IntPtr = ptr;
    }

    /// <summary>
    /// Allocates a 32-byte CoTaskMem block, writes o into it as a VARIANT, and keeps the pointer in
    /// the IntPtr field.
    /// </summary>
    public static VariantPtr Create(Object o)
    {
      IntPtr ptr = Marshal.AllocCoTaskMem(32);
      Marshal.GetNativeVariantForObject(o, ptr);
      return new VariantPtr(o, ptr);
    }

    /// <summary>
    /// Frees the block that Create allocated and sets IntPtr to zero.
    /// </summary>
    public void Dispose()
    {
      if ( IntPtr != IntPtr.Zero ) {
        Marshal.FreeCoTaskMem(IntPtr);
        IntPtr = IntPtr.Zero;
      }
    }
  }

  /// <summary>
  /// Holds staged arguments and their types in two parallel static lists. All instances share one
  /// queue, and index i in each list refers to the same argument.
  /// </summary>
  public class Params
  {
    internal static List<Object> Args = new List<Object>();
    internal static List<Type> Types = new List<Type>();

    /// <summary>
    /// Returns the new argument's index, 0 for the first. A null argument is not stored and also
    /// returns 0.
    /// </summary>
    public int AddArg(Object Arg)
    {
      if ( Arg != null )
      {
        Args.Add( Arg );
        Types.Add( Arg.GetType() );
        return Args.Count - 1;
      }
      return 0;
    }

    /// <summary>
    /// Valid indexes run from 0 to Count-1; for example, with two staged arguments, index 2 returns
    /// -1.
    /// </summary>
    public int ChangeType(System.Type ArgType, int nIndex)
    {
      if ( nIndex > -1 && nIndex < Types.Count )
      {
        Types[nIndex] = ArgType;
        return nIndex;
      }
      return -1;
    }

    /// <summary>
    /// Returns a snapshot and empties the list, so a second call gets an empty array.
    /// </summary>
    public Object[] GetArgs()
    {
      Object[] ay = Args.ToArray();
      Args.Clear();
      return ay;
    }

    /// <summary>
    /// Returns a snapshot of the types and empties that list the same way.
    /// </summary>
    public Type[] GetTypes()
    {
      Type[] types = Types.ToArray();
      Types.Clear();
      return types;
    }

    /// <summary>
    /// Empties only the type list and leaves the values in place.
    /// </summary>
    public void ClearTypes()
    {
      Types.Clear();
    }

    public void ClearAll()
    {
      Args.Clear();
      Types.Clear();
    }

    public int ArgCount()
    {
      return Args.Count;
    }
  } // Class Params



} // NameSpace NetCore
