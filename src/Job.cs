using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JalneLor {
/// <summary>
/// A Windows job object that ends every process assigned to it when its last handle closes, so the
/// feed workers never outlive the launcher.
/// </summary>
public sealed class Job : IDisposable {
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr security,string name);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool SetInformationJobObject(IntPtr job,int type,ref ExtendedLimits info,int size);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool CloseHandle(IntPtr handle);
 // JOBOBJECT_EXTENDED_LIMIT_INFORMATION: the basic limits, the I/O counters, then four sizes.
 [StructLayout(LayoutKind.Sequential)] struct ExtendedLimits {
  public long PerProcessUserTimeLimit,PerJobUserTimeLimit;public uint LimitFlags;public UIntPtr MinimumWorkingSetSize,MaximumWorkingSetSize;public uint ActiveProcessLimit;public UIntPtr Affinity;public uint PriorityClass,SchedulingClass;
  public ulong ReadOperationCount,WriteOperationCount,OtherOperationCount,ReadTransferCount,WriteTransferCount,OtherTransferCount;
  public UIntPtr ProcessMemoryLimit,JobMemoryLimit,PeakProcessMemoryUsed,PeakJobMemoryUsed;
 }
 IntPtr handle;
 public Job(){
  handle=CreateJobObject(IntPtr.Zero,null);if(handle==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
  // 9 is JobObjectExtendedLimitInformation and 0x2000 is JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE.
  var limits=new ExtendedLimits{LimitFlags=0x2000};
  if(!SetInformationJobObject(handle,9,ref limits,Marshal.SizeOf(typeof(ExtendedLimits)))){int error=Marshal.GetLastWin32Error();Dispose();throw new Win32Exception(error);}
 }
 public bool Assign(Process process){return AssignProcessToJobObject(handle,process.Handle);}
 public void Dispose(){if(handle!=IntPtr.Zero)CloseHandle(handle);handle=IntPtr.Zero;}
}
}
