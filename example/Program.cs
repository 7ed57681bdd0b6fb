/*
 * Plays the part of the native Windows host, which would create NetCoreInt by its class Guid and
 * hold it as InetCoreInt: calls each job once and prints what comes back, reading VARIANT pointers
 * with GetObjectForNativeVariant and IUnknown pointers with GetObjectForIUnknown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using NetCore;

InetCoreInt net = new NetCoreInt();
object Unk(IntPtr p) => Marshal.GetObjectForIUnknown(p);
object? Var(IntPtr p) => Marshal.GetObjectForNativeVariant(p);

// 1. Load and LoadFrom
Console.WriteLine($"Load: {net.Load("System.Collections").GetName().Name}");
string path = Path.Combine(AppContext.BaseDirectory, "System.Collections.Specialized.dll");
Console.WriteLine($"LoadFrom: {net.LoadFrom(path).GetName().Name}");

// 7. Staging
int i0 = net.AddStr("Hello");
int i1 = net.AddInt(16);
Console.WriteLine($"AddStr: {i0}, AddInt: {i1}");

// 2. InitClass: StringBuilder(String, Int32)
object sb = Unk(net.InitClass("System.Text.StringBuilder"));
Console.WriteLine($"InitClass: {sb.GetType().FullName} \"{sb}\"");
net.AddInt(1);
Console.WriteLine($"ChangeType unknown name: {net.ChangeType("No.Such.Type", 0)}, in range: {net.ChangeType("System.Int64", 0)}");
net.ClearArgs();
Console.WriteLine($"ClearArgs: {NetCoreInt.Args.ArgCount()} staged");

// 3. GetClassType and GetNamedType
object sbType = Unk(net.GetClassType(sb));
object mathType = Unk(net.GetNamedType("system.math"));
Console.WriteLine($"GetClassType: {sbType}, GetNamedType: {mathType}");

// 4. GetMemberType
Console.WriteLine($"GetMemberType Length: {(MemberTypes)net.GetMemberType(sb, "length")}");

// 5. CallMember, on an instance with Value, then static with staged arguments
using (VariantPtr world = VariantPtr.Create(", world")) {
  net.CallMember(sb, sbType, world.IntPtr, "Append", BindingFlags.InvokeMethod);
}
Console.WriteLine($"CallMember ToString: {Var(net.CallMember(sb, sbType, IntPtr.Zero, "ToString", BindingFlags.InvokeMethod))}");
net.AddDouble(2);
net.AddDouble(10);
Console.WriteLine($"CallMember Math.Pow: {Var(net.CallMember(mathType, mathType, IntPtr.Zero, "Pow", BindingFlags.InvokeMethod))}");

// 6. GetIEnumorator, Next and Reset
object list = Unk(net.InitClass("System.Collections.Specialized.StringCollection"));
using (VariantPtr abc = VariantPtr.Create(new[] { "a", "b", "c" })) {
  net.CallMember(list, Unk(net.GetClassType(list)), abc.IntPtr, "AddRange", BindingFlags.InvokeMethod);
}
object en = Unk(net.GetIEnumorator(list));
object? item;
while ((item = Var(net.Next(en))) != null) {
  Console.WriteLine($"Next: {item}");
}
net.Reset(en);
Console.WriteLine($"After Reset, Next: {Var(net.Next(en))}");
Console.WriteLine($"GetIEnumorator on a non-enumerable: {net.GetIEnumorator(sb)}");

// 8. VariantPtr
VariantPtr vp = VariantPtr.Create(42);
Console.WriteLine($"VariantPtr.Create: {Var(vp.IntPtr)}");
vp.Dispose();
Console.WriteLine($"VariantPtr.Dispose: IntPtr is {vp.IntPtr}");
