/*
 * Declares the managed entry points into the native library "usi" as static extern methods that
 * use the Cdecl calling convention. The class holds no state and adds no logic, so each call goes
 * straight to native code. Native objects appear here only as opaque IntPtr values that are handed
 * back into later calls. These include strings, containers, instance lists, nodes, instances,
 * bulks, matrices, stores, models, entities, environments and the data plugin manager. Apart from
 * usiInit, usiCleanup and usiRelease, every function takes a tUsiStatus by reference, which the
 * native code can write to.
 */
using System;
using System.Runtime.InteropServices;
namespace TELRAVIK.USI
{	
	/// <summary>
	/// All members are static, so an instance of this public class carries nothing, and callers
	/// write Api.usiXxx directly.
	/// </summary>
	public class Api
	{
		/// <summary>
		/// The first call to any member loads the usi library. If the library cannot be found the
		/// runtime throws DllNotFoundException, and a missing export throws
		/// EntryPointNotFoundException. This function has no status parameter, so it cannot report
		/// anything through tUsiStatus.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiInit();

		/// <summary>
		/// Cdecl makes the caller remove the arguments from the stack. This setting must agree with
		/// how the native functions are exported, or on 32-bit x86 the stack becomes unbalanced
		/// after each call.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiCleanup();

		/// <summary>
		/// The parameter is an untyped IntPtr, so the compiler cannot check which kind of native
		/// object is being passed.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiRelease(IntPtr obj);

		/// <summary>
		/// This is the only declaration that takes a managed string. The marshaller copies it into
		/// a temporary null-terminated UTF-16 buffer that exists only for the duration of the call,
		/// so anything kept beyond the call has to be copied on the native side. A null string
		/// arrives as a null pointer.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiStringCreateW([MarshalAs(UnmanagedType.LPWStr)] string s, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiStringFree(IntPtr str, ref tUsiStatus status);

		/// <summary>
		/// The result is a raw address. The runtime neither converts it into a string nor frees it,
		/// so reading the characters is left to the caller.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiStringCStrW(IntPtr str, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiCreateContainer(ref tUsiStatus status);

		/// <summary>
		/// Sizes and indices for containers and instance lists are UInt32, while the bulk functions
		/// further down also have 64-bit size and range forms.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern UInt32 usiContainerSize(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiContainerResize(IntPtr container, UInt32 size, ref tUsiStatus status);

		/// <summary>
		/// A tUsiType result comes back by value as the enum's underlying integer, so its width has
		/// to match what the native function returns.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern tUsiType usiContainerGetType(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiContainerChangeType(IntPtr container, tUsiType type, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetStringByIndex(IntPtr container, UInt32 index, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiContainerSetStringByIndex(IntPtr container, UInt32 index, IntPtr str, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetScalarString(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiContainerSetScalarString(IntPtr container, IntPtr str, ref tUsiStatus status);

		/// <summary>
		/// Each scalar getter returns its value directly in the matching blittable .NET type, from
		/// SByte up to Double, so the marshaller performs no conversion.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern SByte usiContainerGetScalarInt8(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern Int16 usiContainerGetScalarInt16(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern Int32 usiContainerGetScalarInt32(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern Int64 usiContainerGetScalarInt64(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern Byte usiContainerGetScalarUInt8(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern UInt16 usiContainerGetScalarUInt16(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern UInt32 usiContainerGetScalarUInt32(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern UInt64 usiContainerGetScalarUInt64(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern Single usiContainerGetScalarFloat32(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern Double usiContainerGetScalarFloat64(IntPtr container, ref tUsiStatus status);

		/// <summary>
		/// Each array getter returns only an address into native memory. Nothing in the signature
		/// reports how many elements it holds, and copying them into a managed array is left to the
		/// caller.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayInt8(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayInt16(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayInt32(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayInt64(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayUInt8(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayUInt16(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayUInt32(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayUInt64(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayFloat32(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetArrayFloat64(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiContainerGetInstList(IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern UInt32 usiInstListSize(IntPtr instList, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiInstListGetAt(IntPtr instList, UInt32 index, ref tUsiStatus status);

		/// <summary>
		/// The node functions take path as an IntPtr rather than a managed string, so the
		/// marshaller applies no conversion to it.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiNodeGetInstList(IntPtr node, IntPtr path, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiNodeGetInstance(IntPtr node, IntPtr path, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiNodeGetValue(IntPtr node, IntPtr path, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiNodeGetScalarString(IntPtr node, IntPtr path, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiNodeSetScalarString(IntPtr node, IntPtr name, IntPtr value, ref tUsiStatus status);

		/// <summary>
		/// The Int32 value is passed by value. Only string and Int32 setters are declared for
		/// nodes.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiNodeSetScalarInt32(IntPtr node, IntPtr name, Int32 value, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiInstanceGetStore(IntPtr instance, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiInstanceGetBulk(IntPtr instance, IntPtr name, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiInstanceGetInstanceAttributes(IntPtr instance, ref tUsiStatus status);

		/// <summary>
		/// matrixPart is a plain Int32 rather than an enum, so the compiler places no restriction
		/// on the values passed.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiInstanceGetTypedMatrix(IntPtr instance, Int32 matrixPart, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiInstanceCreateChild(IntPtr instance, IntPtr relation, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiInstanceDeleteChild(IntPtr instance, IntPtr relation, IntPtr child, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiInstanceDeleteInstance(IntPtr instance, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiMatrixGetBulk(IntPtr matrix, IntPtr channel, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern tUsiType usiBulkGetType(IntPtr bulk, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern UInt32 usiBulkSize(IntPtr bulk, ref tUsiStatus status);

		/// <summary>
		/// Unlike usiBulkSize, which returns a UInt32, this returns a UInt64, whose range goes
		/// beyond 4294967295.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern UInt64 usiBulkSize64(IntPtr bulk, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiBulkSetRetrievalType(IntPtr bulk, tUsiType type, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiBulkGetValues(IntPtr bulk, ref tUsiStatus status);

		/// <summary>
		/// skip and count are UInt64. C# has no implicit conversion from int or long to ulong, so
		/// callers holding those types need an explicit cast.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiBulkGetValuesSubset(IntPtr bulk, UInt64 skip, UInt64 count, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiStoreGetModel(IntPtr store, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiStoreCommitTransaction(IntPtr store, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiModelGetEntityOfInstance(IntPtr model, IntPtr instance, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiEntityListAttributes(IntPtr entity, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern tUsiType usiEntityGetAttributeType(IntPtr entity, IntPtr name, ref tUsiStatus status);

		/// <summary>
		/// clientId and profile are UInt32 values, while name is passed as an IntPtr like the other
		/// string-typed parameters.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiGetEnvironment(UInt32 clientId, IntPtr name, UInt32 profile, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiEnvironmentSetParameter(IntPtr environment, IntPtr name, IntPtr container, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiEnvironmentConnectStoreName(IntPtr environment, IntPtr storeName, IntPtr reserved, ref tUsiStatus status);

		/// <summary>
		/// openMode is a UInt32, so passing an enum value such as tUsiOpenMode requires an explicit
		/// cast.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiEnvironmentConnectFile(IntPtr environment, IntPtr filename, IntPtr storeType, UInt32 openMode, IntPtr taggedModel, IntPtr reserved, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiEnvironmentConnectParameter(IntPtr environment, IntPtr storeName, IntPtr storeType, IntPtr storeParameter, IntPtr reserved, ref tUsiStatus status);

		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr usiEnvironmentGetDataPluginMgr(IntPtr environment, ref tUsiStatus status);

		/// <summary>
		/// encryptScripts and adjustExportDate are UInt32 values rather than bool, so the
		/// marshaller performs no bool conversion and callers pass numbers.
		/// </summary>
		[DllImport("usi", CallingConvention=CallingConvention.Cdecl)]
		public static extern void usiDataPluginMgrExportDataPlugins(IntPtr dataPluginMgr, IntPtr target, IntPtr names, UInt32 encryptScripts, UInt32 adjustExportDate, ref tUsiStatus status);
	}
}
