/*
 * Declares the IUnknown-based COM interface through which a native host drives the bridge: loading
 * assemblies, creating objects, querying types and members, enumerating collections and staging
 * constructor arguments. Parameters marked as IUnknown let the host pass raw interface pointers
 * that arrive as managed objects. The SafeArray parameters fix the element type each array must
 * carry. A creation sequence loads an assembly, calls the Add methods in constructor-parameter
 * order, optionally retags one with ChangeType, then calls InitClass.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System;

/// <summary>
/// The interface is IUnknown-based rather than dispatch, so the host reaches members by vtable
/// position. The order of declarations here must therefore match the host's declaration.
/// </summary>
[ComVisible(true)]
[Guid(NetCoreGuids.NetCoreInterface)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public  interface InetCoreInt
  {
    Assembly Load(string Name);
    Assembly LoadFrom(string Name);
    /// <summary>
    /// Returns an IUnknown pointer or zero, and consumes all staged arguments either way.
    /// </summary>
    IntPtr InitClass(string ClassName);
    IntPtr GetClassType( [MarshalAs(UnmanagedType.IUnknown)] object ClassObj );
    IntPtr GetNamedType( string ClassName );

    // for foritems
    int GetMemberType( [MarshalAs(UnmanagedType.IUnknown)] object ClassObj, string MemName );
    /// <summary>
    /// Takes a target object, its type, a pointer-sized value, a member name and binding flags, and
    /// returns a pointer.
    /// </summary>
    IntPtr CallMember( [MarshalAs(UnmanagedType.IUnknown)] object ClassObj, [MarshalAs(UnmanagedType.IUnknown)] object ClassType, IntPtr Value, string MemName, BindingFlags BindType );

    // Enum items
    IntPtr GetIEnumorator([MarshalAs(UnmanagedType.IUnknown)] object ClassObj);
    /// <summary>
    /// Returns a pointer to a VARIANT in task memory, which the caller then owns.
    /// </summary>
    IntPtr Next( [MarshalAs(UnmanagedType.IUnknown)] object EnumObj);
    void Reset( [MarshalAs(UnmanagedType.IUnknown)] object EnumObj);

    #region Params
    /// <summary>
    /// Each Add method returns the index of the staged argument, which can be passed to ChangeType.
    /// </summary>
    int AddBool(int i);
    int AddChar(sbyte i);
    int AddShort(short i);
    int AddInt(int i);
    int AddInt64(Int64 i);
    int AddByte(byte i);
    int AddWChar(ushort i);
    int AddUint(uint i);
    int AddUint64(ulong i);
    int AddFloat(float i);
    int AddDouble(Double i);
    int AddVarBool( bool i);
    int AddStr(string i);
    int AddWStr(string i);
    int AddVariant(object i);
    int AddDecimal(Decimal i);
    int AddDate(DateTime i);
    int AddCurrnecy(Decimal i);
    int AddIUnk( [MarshalAs(UnmanagedType.IUnknown)]Object i );
    // Arrays

    int AddArrayI2( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_I2)] Array i);
    /// <summary>
    /// Each SafeArraySubType names the VARTYPE the incoming array must hold; for example, VT_R8
    /// arrives as a double array.
    /// </summary>
    int AddArrayI4( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_I4)] Array i);
    int AddArrayR4( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_R4)] Array i);
    int AddArrayR8( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_R8)] Array i);
    int AddArrayCY( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_CY)] Array i);
    int AddArrayDATE( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_DATE)] Array i);
    int AddArrayBSTR( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_BSTR)] Array i);
    int AddArrayDISPATCH( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_DISPATCH)] Array i);
    int AddArrayBOOL( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_BOOL)] Array i);
    int AddArrayVARIANT( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] Array i);
    int AddArrayUNKNOWN( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UNKNOWN)] Array i);
    int AddArrayDECIMAL( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_DECIMAL)] Array i);
    int AddArrayI1( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_I1)] Array i);
    int AddArrayUI1( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] Array i);
    int AddArrayUI2( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI2)] Array i);
    int AddArrayUI4( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI4)] Array i);
    int AddArrayI8( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_I8)] Array i);
    int AddArrayUI8( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI8)] Array i);
    int AddArrayINT( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_INT)] Array i);
    int AddArrayUINT( [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UINT)] Array i);

    /// <summary>
    /// TypeName must be a full name found in an already loaded assembly; case is ignored.
    /// </summary>
    int ChangeType( string TypeName, int nIndex);
    void ClearArgs();
    #endregion

  }
