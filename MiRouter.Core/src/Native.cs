/*
 * Declares P/Invoke signatures for the Windows service control manager functions in advapi32,
 * together with the SERVICE_STATUS layout they fill. Handles travel as nint. The string-taking
 * calls marshal as UTF-16 through CharSet.Unicode.
 */
using System.Runtime.InteropServices;
/// <summary>advapi32's service control manager calls as Program.cs makes them; SetLastError gives Marshal.GetLastWin32Error its Windows codes.</summary>
static class Native{
/// <summary>
/// The sequential layout of seven uint fields matches the native SERVICE_STATUS, so
/// QueryServiceStatus and ControlService can fill it through out.
/// </summary>
[StructLayout(LayoutKind.Sequential)]public struct ServiceStatus{public uint ServiceType,State,ControlsAccepted,Win32ExitCode,ServiceSpecificExitCode,CheckPoint,WaitHint;}
[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]public static extern nint OpenSCManager(nint machine,nint database,uint access);
[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]public static extern nint OpenService(nint manager,string name,uint access);
[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]public static extern nint CreateService(nint manager,string name,string display,uint access,uint type,uint start,uint errorControl,string path,string? group,nint tag,string? dependencies,string? account,string? password);
/// <summary>
/// In the Win32 contract, a null string here leaves that setting of the service unchanged.
/// </summary>
[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]public static extern bool ChangeServiceConfig(nint service,uint type,uint start,uint errorControl,string? path,string? group,nint tag,string? dependencies,string? account,string? password,string? display);
[DllImport("advapi32.dll",SetLastError=true)]public static extern bool QueryServiceStatus(nint service,out ServiceStatus status);
[DllImport("advapi32.dll",SetLastError=true)]public static extern bool ControlService(nint service,uint control,out ServiceStatus status);
[DllImport("advapi32.dll",SetLastError=true)]public static extern bool DeleteService(nint service);
[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]public static extern bool StartService(nint service,uint count,nint arguments);
/// <summary>
/// Each handle from OpenSCManager, OpenService or CreateService must be released through this call.
/// </summary>
[DllImport("advapi32.dll",SetLastError=true)]public static extern bool CloseServiceHandle(nint handle);
}
