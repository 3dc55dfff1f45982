// Stand-in part of the engine's COM server: the COM import base class of every stand-in object,
// so that Marshal.ReleaseComObject accepts them. C# can't give a [ComImport] class a constructor,
// hence IL, assembled with Mono's ilasm by XFComLib.csproj.
.assembly extern mscorlib {}
.assembly XFComLib.ComBase {}
.module XFComLib.ComBase.dll
.namespace XFComLib
{
  .class public auto ansi import beforefieldinit ComObjectBase extends [mscorlib]System.Object
  {
    .method public hidebysig specialname rtspecialname instance void .ctor() cil managed
    {
      ldarg.0
      call instance void [mscorlib]System.Object::.ctor()
      ret
    }
  }
}
