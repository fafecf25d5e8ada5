using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace kfuncs
{
	// P/inovke OS structures
	[StructLayout(LayoutKind.Sequential) ] 
		public struct SYSTEM_INFO { 
		/// <summary>
		/// Fields must keep the native order and sizes for GetSystemInfo to fill them correctly.
		/// The pointer fields are declared as int, which assumes 32-bit addresses.
		/// </summary>
		public ushort wProcessorArchitecture; 
		public ushort wReserved; 
		public uint dwPageSize; 
		public int lpMinimumApplicationAddress; 
		public int lpMaximumApplicationAddress; 
		public uint dwActiveProcessorMask; 
		public uint dwNumberOfProcessors; 
		public uint dwProcessorType; 
		public uint dwAllocationGranularity; 
		public ushort wProcessorLevel; 
		public ushort wProcessorRevision; 
	}

    public class Form1 : System.Windows.Forms.Form
	{
        #region Designer
		private System.Windows.Forms.ListBox listBox1;

		private void InitializeComponent() {
			this.listBox1 = new System.Windows.Forms.ListBox();
			// 
			// listBox1
			// 
			this.listBox1.Size = new System.Drawing.Size(224, 184);

			// 
			// Form1
			// 
			this.ClientSize = new System.Drawing.Size(226, 343);
			this.Controls.Add(this.listBox1);
			this.MinimizeBox = false;
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.Form1_Load);
		}
		#endregion

		/// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }

				
        public Form1()
        {
            InitializeComponent();
        }

        static void Main() 
			{ 
				Application.Run(new Form1()); 
			}
        		
		#region Kernel Mode
		void Form1_Load(object sender, System.EventArgs e) {
			long kernelTime, usertime, ctime, exittime;

			// We need to access this through a PInvoke, because the .NET CF preview
			// doesn't expose this information through the FCL
			bool fSuccess = GetThreadTimes(GetCurrentThread(), out ctime, out exittime, out kernelTime, out usertime);
			
			// The PInvoke returns us these values by reference.  To access them in
			// more useful manners, we turn to the DateTime.FromFileTime() and 
			// TimeSpan.FromTicks() methods
			DateTime dtCreated = DateTime.FromFileTime(ctime);
			// FILETIME intervals and TimeSpan ticks both count 100-nanosecond units, so the raw
			// value converts directly. For example, 10,000,000 becomes 1 second.
			TimeSpan tsKernelTime = TimeSpan.FromTicks(kernelTime);
			DateTime dtExited  = DateTime.FromFileTime(exittime);
			TimeSpan tsUserTime = TimeSpan.FromTicks(usertime);
			
			// The CE kernel always uses Pseudo-handles to represent the
			// currently running process/thread.  We can use the SYS_HANDLE_BASE
			// #define to determining this.
			listBox1.Items.Add(String.Format("Curr. Proc: {0:X}", GetCurrentProcess().ToInt32()));
			// The {0:X} format shows the pseudo-handle constant, so this line always prints 41.
			listBox1.Items.Add(String.Format("Curr. Thread: {0:X}", GetCurrentThread().ToInt32()));

			// These are properies stored in kdata[].  We must do a little work
			// to determine where in kdata the part of the structure pertaining to
			// our app is stored (cf. PUserKData[Process|Thread], defined inj kfuncs.h)
			listBox1.Items.Add(String.Format("Curr. ProcID: {0:X}", GetCurrentProcessID()));
			listBox1.Items.Add(String.Format("Curr. ThreadID: {0:X}", GetCurrentThreadID()));
			listBox1.Items.Add(String.Format("Curr. Thread Prio: {0:X}", GetThreadPriority(GetCurrentThread())));

			// The times we built above...
			listBox1.Items.Add(String.Format("Created: {0}", dtCreated));
			// TotalSeconds is fractional, so times under a second still show, as values like
			// 0.015625.
			listBox1.Items.Add(String.Format("User time (sec): {0}", tsUserTime.TotalSeconds));
			listBox1.Items.Add(String.Format("Kernel time (sec): {0}", tsKernelTime.TotalSeconds));
		}

		// P/Invoke to undocmented kernel APIs

		// An application can retrieve the amount of time that a thread
		// has executed in user mode as well as the amount of time the thread
		// has executed in kernel mode.  Child threads' execution times do not
		// contribute to the times returned by this function.
		[DllImport("Coredll.dll")]
		public static extern bool GetThreadTimes(IntPtr hThread, out long lpCreationTime,
		  out long lpExitTime, out long lpKernelTime, out long lpUserTime);

		[DllImport("Coredll", EntryPoint="GetSystemInfo")]
		public static extern void GetSystemInfo(ref SYSTEM_INFO SystemInfo);
			
		// Retrieves the priority for the specified thread. This value, 
		// in conjunction with the priority class of the thread's process, 
		// determines the thread's base priority level.	
		[DllImport("Coredll", EntryPoint="GetThreadPriority")]
		public static extern int GetThreadPriority(IntPtr hThread);

		// Layout of key undocumented kernel structures - hard coded in the kernel
		private const int SYS_HANDLE_BASE = 64;
		private const int SH_WIN32 = 0;
		private const int SH_CURTHREAD = 1;      /* Current thread */								
		private const int SH_CURPROC = 2;        /* Current process */	
		private const uint SYSHANDLE_OFFSET = 4;

		/// <summary>
		/// Valid CPU Architectures to use with the GetCPUArchitecture() method
		/// </summary>
		public enum PROCESSOR_ARCHITECTURE
		{
			PROCESSOR_ARCHITECTURE_INTEL = 0,
			PROCESSOR_ARCHITECTURE_MIPS = 1,
			PROCESSOR_ARCHITECTURE_ALPHA = 2,
			PROCESSOR_ARCHITECTURE_PPC = 3,
			PROCESSOR_ARCHITECTURE_SHX = 4,
			PROCESSOR_ARCHITECTURE_ARM = 5,
			PROCESSOR_ARCHITECTURE_IA64= 6, 
			PROCESSOR_ARCHITECTURE_ALPHA64 = 7, 
			PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF   
		}
		
		private const uint PUserKDataARM = 0xFFFFC800;	// ARM - these are hardcoded by Platform Builder
		private const uint PUserKDataX86 = 0x5800;	// x86

		private static int GetCurrentProcessID()
		{
			// Every architecture other than ARM falls back to the x86 base address, so MIPS or SHx
			// devices read from 0x5800 as well.
			uint PUserKData = GetCPUArchitecture() == PROCESSOR_ARCHITECTURE.PROCESSOR_ARCHITECTURE_ARM ? PUserKDataARM : PUserKDataX86;
			// The base is widened by SYSHANDLE_OFFSET before the read offset is added, so the
			// final address is base + 4 + 8. On ARM, 0xFFFFC800 + 4 = 0xFFFFC804, and the read
			// below lands at 0xFFFFC80C. The int cast keeps the bit pattern, so ARM addresses
			// become negative values.
			IntPtr pRet = new IntPtr((int)(PUserKData + SYSHANDLE_OFFSET));
			// The process ID is the SH_CURPROC word of the handle table, 12 bytes past the kdata
			// base. Changing either offset moves the read to a different kdata field.
			return Marshal.ReadInt32(pRet, 8);
		}

		private static int GetCurrentThreadID()
		{
			uint PUserKData = GetCPUArchitecture() == PROCESSOR_ARCHITECTURE.PROCESSOR_ARCHITECTURE_ARM ? PUserKDataARM : PUserKDataX86;
			IntPtr pRet = new IntPtr((int)(PUserKData + SYSHANDLE_OFFSET));
			// The thread ID is the SH_CURTHREAD word, just before the process ID, 8 bytes past the
			// base (0xFFFFC808 on ARM, 0x5808 on x86).
			return Marshal.ReadInt32(pRet, 4);
		}
		private static IntPtr GetCurrentProcess() 
		{
			// This gives 2 | 64 = 66 (0x42). It is a fixed pseudo-handle that the kernel resolves
			// to the calling process, not a value returned by the kernel.
			return new IntPtr(SH_CURPROC | SYS_HANDLE_BASE);
		}
		
		private static IntPtr GetCurrentThread()
		{
			// This gives 1 | 64 = 65 (0x41). Any thread calling it gets the same value, which the
			// kernel resolves to the calling thread.
			return new IntPtr(SH_CURTHREAD | SYS_HANDLE_BASE);
		}

		/// <summary>
		/// Returns the CPU Archetecture as the Processor_Archetecture enum
		/// </summary>
		/// <returns>Returns the CPU Archetecture</returns>
		public static PROCESSOR_ARCHITECTURE GetCPUArchitecture  ()
		{
			SYSTEM_INFO sysinfo = new SYSTEM_INFO();
			GetSystemInfo(ref sysinfo);
            // The cast does not check the value. An architecture code that has no enum member
            // passes through as a bare number.
            return  (PROCESSOR_ARCHITECTURE)sysinfo.wProcessorArchitecture;
		}
	
		// W/o a PInvoke, the only thing that the SDK offers is GetCurrentThread() and 
		// GetCurrentProcess() which return -1 and -2, respectively.  These are not 
		// valid values for syscalls that take thread/proc handle because they are 
		// only a subset of the actual handle used for such purposes.  Note also (for 
		// historical purposes) that the Win32 API makes the same mistake -- 
		// INVALID_HANDLE_VALUE is -1.
		// 
		// Since I cant PInvoke to these functions, I went scrounging.
		// 
		// Simply stated, it turns three constants: 
		//		#define SH_WIN32 0               /* Win32 API service number */
		//		#define SH_CURTHREAD = 1         /* Current thread  */								
		//		#define SH_CURPROC = 2           /* Current process */				
		//		#define SYS_HANDLE_BASE 64
		// 
		// into something that can be passed to the syscall handler to get the data we
		// need.  This is probably far from the best way of doing this, but it'll do
		// for now.

		#endregion Kernel Mode
	}
}
