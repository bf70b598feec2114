using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

namespace SyraVia
{
  ///<summary>
  ///Wrapper for Binding and DllRegisterServer routines
  ///</summary>
  [Serializable]
  public class Registrar
  {
    private ModuleBuilder moduleBuilder;
    private System.Type customType;

    ///<summary>
    ///The constructor
    ///</summary>
    public Registrar()
    {
    }

    public bool BindingRegister(string thePath)
    {
      // A new dynamic type is built on every call, so each path gets its own P/Invoke binding to
      // that DLL.
      CreateDllRegType(thePath);
      return InternalRegServer(false);
    }

    public bool BindingUnRegister(string thePath)
    {
      CreateDllRegType(thePath);
      return InternalRegServer(true);
    }

    ///<summary>
    ///Called internally to register or unregister the component
    ///</summary>
    ///<param name="unregister">true if unregister</param>
    ///<returns>A success value depending on the result</returns>
    private bool InternalRegServer(bool unregister)
    {
      // Both exports take no arguments and return an HRESULT, where 0 means success.
      string aMethodName = unregister == true ? "DllUnregisterServer" : "DllRegisterServer";
      int aResult = -1;

      try
      {
        object anObject = Activator.CreateInstance(customType);

        // These are static P/Invoke methods, so the instance passed in is not used by the call.
        aResult = (int)customType.InvokeMember(aMethodName,
          BindingFlags.InvokeMethod,
          null, anObject, null);
      }
      catch (TargetInvocationException)
      {
        // Other exceptions, such as a missing DLL or export, are not caught and reach the caller.
        aResult = -1;
      }

      if (aResult != 0)
      {
        return false;
      }

      return true;
    }

    ///<summary>
    ///Prepares the class that is called in the binding register
    ///</summary>
    ///<param name="thePath"></param>
    private void CreateDllRegType(string thePath)
    {
      // Don't redefine the module builder
      if (moduleBuilder == null)
      {
        // Otherwise define a new dynamic assembly containing a dynamic module
        AssemblyName aName = new AssemblyName();
        // A GUID in the assembly name keeps separate Registrar instances from clashing within the
        // AppDomain.
        aName.Name = "DllRegServerAssembly" + Guid.NewGuid().ToString("N");
        AssemblyBuilder anAssemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(aName,
               // Use AssemblyBuilderAccess.RunAndSave to enable saving as well as executing
               AssemblyBuilderAccess.Run);

        moduleBuilder = anAssemblyBuilder.DefineDynamicModule("DllRegServerModule");
      }

      // Define a new uniquely named type for this library
      TypeBuilder aTypeBuilder = moduleBuilder.DefineType("DllRegServerClass" + Guid.NewGuid().ToString("N"));

      // Create the DllRegisterServer method
      MethodBuilder aMethodBuilder = aTypeBuilder.DefinePInvokeMethod(
         "DllRegisterServer", // Method name
         thePath, // Dll name
         MethodAttributes.FamANDAssem | MethodAttributes.Family |
           MethodAttributes.Static | MethodAttributes.PinvokeImpl,
         CallingConventions.Standard,
         typeof(int), // Return type
         null,
         CallingConvention.StdCall,
         CharSet.Auto);

      // Implementation flags should be set, since the compiler will verify them
      aMethodBuilder.SetImplementationFlags(MethodImplAttributes.PreserveSig |
        aMethodBuilder.GetMethodImplementationFlags());

      // Create the DllUnregisterServer method
      aMethodBuilder = aTypeBuilder.DefinePInvokeMethod(
         "DllUnregisterServer", // Method name
         thePath, // Dll name
         MethodAttributes.FamANDAssem | MethodAttributes.Family |
           MethodAttributes.Static | MethodAttributes.PinvokeImpl,
         CallingConventions.Standard,
         typeof(int), // Return type
         null,
         CallingConvention.StdCall,
         CharSet.Auto);

      // Implementation flags should be set, since the compiler will verify them
      aMethodBuilder.SetImplementationFlags(MethodImplAttributes.PreserveSig |
        aMethodBuilder.GetMethodImplementationFlags());

      // Push the completed type.
      customType = aTypeBuilder.CreateType();
    }

    ///<summary>
    ///Static version of the register routine
    ///</summary>
    public static bool Register(string thePath)
    {
      bool anOK = true;
      Process aProcess = new Process();
      aProcess.StartInfo = new ProcessStartInfo(Application.ExecutablePath, "/r \"" + thePath + "\"");
      aProcess.StartInfo.UseShellExecute = false;
      aProcess.StartInfo.RedirectStandardError = true;
      aProcess.StartInfo.CreateNoWindow = true;
      aProcess.Start();
      // The error output is read and dropped, so that a full pipe never blocks the child.
      aProcess.BeginErrorReadLine();
      // Allows five seconds before killing the process. A process that had to be killed always
      // counts as a failure.
      aProcess.WaitForExit(5000);
      try
      {
        while (!aProcess.HasExited)
        {
          aProcess.Kill();
          aProcess.WaitForExit(1000);
          anOK = false;
        }
        // A nonzero exit code counts as a failure. Reading ExitCode before the process has exited
        // would throw and be caught.
        if (aProcess.ExitCode != 0)
        {
          anOK = false;
        }
        aProcess.Dispose();
        GC.Collect();
      }
      catch (Exception)
      {
        anOK = false;
        aProcess.Dispose();
      }
      return anOK;
    }

    ///<summary>
    ///Static version of the unregister routine
    ///</summary>
    public static bool UnRegister(string thePath)
    {
      bool anOK = true;
      Process aProcess = new Process();
      aProcess.StartInfo = new ProcessStartInfo(Application.ExecutablePath, "/u \"" + thePath + "\"");
      aProcess.StartInfo.UseShellExecute = false;
      aProcess.StartInfo.RedirectStandardError = true;
      aProcess.StartInfo.CreateNoWindow = true;
      aProcess.Start();
      aProcess.BeginErrorReadLine();
      aProcess.WaitForExit(5000);
      try
      {
        while (!aProcess.HasExited)
        {
          aProcess.Kill();
          aProcess.WaitForExit(1000);
          anOK = false;
        }
        if (aProcess.ExitCode != 0)
        {
          anOK = false;
        }
        aProcess.Dispose();
        GC.Collect();
      }
      catch (Exception)
      {
        anOK = false;
        aProcess.Dispose();
      }
      return anOK;
    }
  }
}
