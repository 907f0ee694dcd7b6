/*
 * Loads a native library at runtime and exposes its exports as typed delegate fields, so callers
 * invoke native code through an MTDataEx instance. NativeMethods wraps the kernel32 calls that
 * load a module, find an export by name and release the module, and GetProcDelegate turns an
 * export address into a managed delegate. The constructor loads the library and resolves every
 * export up front, and the finalizer frees the module, so all fields are usable only between those
 * two points. StructToPtr and PtrToStruct copy structures to and from unmanaged memory for the
 * IntPtr Record parameters.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Com.Lmax.Api
{
	internal static class NativeMethods {
		[DllImport("kernel32.dll")]
		public static extern IntPtr LoadLibrary(string dllToLoad);
		
		/// <summary>
		/// Export names are passed as ANSI strings under the default DllImport marshalling, which
		/// matches the form GetProcAddress expects.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
		
		[DllImport("kernel32.dll")]
		public static extern bool FreeLibrary(IntPtr hModule);
		
		/// <summary>
		/// Resolves one export and wraps it as delegate type T, whose signature and calling
		/// convention must match the native function or the call corrupts arguments or the stack.
		/// </summary>
		public static T GetProcDelegate<T>(IntPtr hModule, string procedureName)
		{
		 	// A name that is not exported yields IntPtr.Zero here, and
		 	// GetDelegateForFunctionPointer then throws, so a missing export surfaces as an
		 	// exception from the caller.
		 	IntPtr proc = GetProcAddress(hModule, procedureName);
			// C# cannot convert a Delegate straight to an unconstrained type parameter, so the
			// result is cast through object first.
			return (T)(object)Marshal.GetDelegateForFunctionPointer(proc, typeof(T));
		}		
	}
	
	internal class MTDataEx {
		/// <summary>
		/// StdCall tells the marshaller the callee pops its own arguments; every delegate below
		/// carries the same attribute for that reason.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DDeleteRelation(int SystemID, int Account, string Symbol);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetCommand(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate double DGetCommandPrice(int Account);
		/// <summary>
		/// Each Int variant takes the same Account argument as its double counterpart and differs
		/// only in returning int.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetCommandPriceInt(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate double DGetCommandSlippage(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetCommandSlippageInt(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate double DGetCommandStopLoss(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetCommandStopLossInt(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetCommandSymbol(int Account, StringBuilder Symbol);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetCommandSystemID(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate double DGetCommandTakeProfit(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetCommandTakeProfitInt(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetCommandType(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate double DGetCommandVolume(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetCommandVolumeInt(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetData(int SystemID, IntPtr Record);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetPosition(int SystemID, IntPtr Record);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetReply(int SystemID, int TransID, int Account, IntPtr Record);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetSymbolList(int Account, StringBuilder SymbolList);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DGetSymbolSubscribersCount(int Account, string Symbol);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DNextCommand(int Account);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DSetCommand(int SystemID, int TransID, int Account, string Symbol, int Type, double Volume, double Price, double Slippage, double TakeProfit, double StopLoss);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DSetData(int Account, string Symbol, int vDay, int vMonth, int vYear, int vHour, int vMin, int vSec, double vAsk, double vBid, int vMessage);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DSetDataForSystem(int SystemID, int Account, string Symbol, int vDay, int vMonth, int vYear, int vHour, int vMin, int vSec, double vAsk, double vBid, int vMessage);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DSetHandle(int SystemID, IntPtr hWnd);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DSetPosition(int SystemID, int Account, string Symbol, double Volume);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DSetRelation(int SystemID, int Account, string Symbol);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate int DSetReply(int SystemID, int TransID, int Account, int TransReply, double ReplyParam);
		
		/// <summary>
		/// Module handle shared by the constructor and the finalizer; every bound delegate points
		/// into this module, so it must stay loaded while they are called.
		/// </summary>
		private IntPtr hModule;
		
		/// <summary>
		/// Public fields assigned once in the constructor; each holds the delegate for the export
		/// of the same name.
		/// </summary>
		public DSetRelation SetRelation;
		public DDeleteRelation DeleteRelation;
		public DGetSymbolList GetSymbolList;
		public DGetSymbolSubscribersCount GetSymbolSubscribersCount;
		public DSetHandle SetHandle;
		public DSetCommand SetCommand;
		public DNextCommand NextCommand;
		public DGetCommand GetCommand;
		public DGetCommandSystemID GetCommandSystemID;
		public DGetCommandSymbol GetCommandSymbol;
		public DGetCommandType GetCommandType;
		public DGetCommandVolume GetCommandVolume;
		public DGetCommandPrice GetCommandPrice;
		public DGetCommandSlippage GetCommandSlippage;
		public DGetCommandTakeProfit GetCommandTakeProfit;
		public DGetCommandStopLoss GetCommandStopLoss;
		public DGetCommandVolumeInt GetCommandVolumeInt;
		public DGetCommandPriceInt GetCommandPriceInt;
		public DGetCommandSlippageInt GetCommandSlippageInt;
		public DGetCommandTakeProfitInt GetCommandTakeProfitInt;
		public DGetCommandStopLossInt GetCommandStopLossInt;
		public DSetDataForSystem SetDataForSystem;
		public DSetData SetData;
		public DGetData GetData;
		public DSetPosition SetPosition;
		public DGetPosition GetPosition;
		public DSetReply SetReply;
		public DGetReply GetReply;
		
		/// <summary>
		/// Allocates unmanaged memory of the marshalled size of obj and copies obj into it; the
		/// caller owns the returned pointer and must release it with Marshal.FreeHGlobal.
		/// </summary>
		public static IntPtr StructToPtr(object obj)
		{
			IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(obj));
			// fDeleteOld is false because the block was just allocated and holds no earlier
			// structure whose fields would need freeing.
			Marshal.StructureToPtr(obj, ptr, false);
			return ptr;
		}
		
		/// <summary>
		/// Copies the unmanaged data into a new boxed instance of structureType; ptr itself is
		/// neither freed nor changed.
		/// </summary>
		public static object PtrToStruct(IntPtr ptr, Type structureType)
		{
			return Marshal.PtrToStructure(ptr, structureType);
		}
		
		/// <summary>
		/// Binds every export once, so later calls go straight through the fields. The library is
		/// loaded from path; a bare file name is located by the Windows DLL search order.
		/// </summary>
		public MTDataEx(string path)
		{
		    // The handle is stored before any lookup because every GetProcDelegate call below
		    // resolves against it.
		    hModule = NativeMethods.LoadLibrary(path);
			
			// The quoted strings are the exact, case-sensitive export names; renaming a field does
			// not change which export it binds to.
			SetRelation = NativeMethods.GetProcDelegate<DSetRelation>(hModule, "SetRelation");
			DeleteRelation = NativeMethods.GetProcDelegate<DDeleteRelation>(hModule, "DeleteRelation");
			GetSymbolList = NativeMethods.GetProcDelegate<DGetSymbolList>(hModule, "GetSymbolList");
			GetSymbolSubscribersCount = NativeMethods.GetProcDelegate<DGetSymbolSubscribersCount>(hModule, "GetSymbolSubscribersCount");
			SetHandle = NativeMethods.GetProcDelegate<DSetHandle>(hModule, "SetHandle");
			SetCommand = NativeMethods.GetProcDelegate<DSetCommand>(hModule, "SetCommand");
			NextCommand = NativeMethods.GetProcDelegate<DNextCommand>(hModule, "NextCommand");
			GetCommand = NativeMethods.GetProcDelegate<DGetCommand>(hModule, "GetCommand");
			GetCommandSystemID = NativeMethods.GetProcDelegate<DGetCommandSystemID>(hModule, "GetCommandSystemID");
			GetCommandSymbol = NativeMethods.GetProcDelegate<DGetCommandSymbol>(hModule, "GetCommandSymbol");
			GetCommandType = NativeMethods.GetProcDelegate<DGetCommandType>(hModule, "GetCommandType");
			GetCommandVolume = NativeMethods.GetProcDelegate<DGetCommandVolume>(hModule, "GetCommandVolume");
			GetCommandPrice = NativeMethods.GetProcDelegate<DGetCommandPrice>(hModule, "GetCommandPrice");
			GetCommandSlippage = NativeMethods.GetProcDelegate<DGetCommandSlippage>(hModule, "GetCommandSlippage");
			GetCommandTakeProfit = NativeMethods.GetProcDelegate<DGetCommandTakeProfit>(hModule, "GetCommandTakeProfit");
			GetCommandStopLoss = NativeMethods.GetProcDelegate<DGetCommandStopLoss>(hModule, "GetCommandStopLoss");
			GetCommandVolumeInt = NativeMethods.GetProcDelegate<DGetCommandVolumeInt>(hModule, "GetCommandVolumeInt");
			GetCommandPriceInt = NativeMethods.GetProcDelegate<DGetCommandPriceInt>(hModule, "GetCommandPriceInt");
			GetCommandSlippageInt = NativeMethods.GetProcDelegate<DGetCommandSlippageInt>(hModule, "GetCommandSlippageInt");
			GetCommandTakeProfitInt = NativeMethods.GetProcDelegate<DGetCommandTakeProfitInt>(hModule, "GetCommandTakeProfitInt");
			GetCommandStopLossInt = NativeMethods.GetProcDelegate<DGetCommandStopLossInt>(hModule, "GetCommandStopLossInt");
			SetDataForSystem = NativeMethods.GetProcDelegate<DSetDataForSystem>(hModule, "SetDataForSystem");
			SetData = NativeMethods.GetProcDelegate<DSetData>(hModule, "SetData");
			GetData = NativeMethods.GetProcDelegate<DGetData>(hModule, "GetData");
			SetPosition = NativeMethods.GetProcDelegate<DSetPosition>(hModule, "SetPosition");
			GetPosition = NativeMethods.GetProcDelegate<DGetPosition>(hModule, "GetPosition");
			SetReply = NativeMethods.GetProcDelegate<DSetReply>(hModule, "SetReply");
			GetReply = NativeMethods.GetProcDelegate<DGetReply>(hModule, "GetReply");
		}
		
		/// <summary>
		/// Runs on the finalizer thread once the instance is unreachable; delegates copied out of
		/// the fields must not be called after that, since their addresses point into the freed
		/// module.
		/// </summary>
		~MTDataEx()
		{
			NativeMethods.FreeLibrary(hModule);
		}
	}
}
