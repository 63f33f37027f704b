/*
 * Declares P/Invoke bindings to bluetoothapis.dll for Bluetooth LE GATT work, along with the
 * struct layouts those calls read and write. The calls cover listing services, characteristics and
 * descriptors, reading and writing values, and registering and unregistering change events. The
 * parameter types give the order of use: a service struct feeds the characteristic calls, and a
 * characteristic struct feeds the descriptor, value and event calls. Several entry points are
 * declared more than once with different parameter types. A caller passes either an IntPtr to a
 * raw buffer or a ref to a single struct. MarshalIntPtrToCharacteristicValue turns a native
 * size-prefixed value block into a managed struct.
 */
namespace FENLAFEN.Win32
{
	using System;
	using System.Runtime.InteropServices;

	internal class Win32BLE
	{
		/// <summary>
		/// Each import returns a status code, with 0 meaning success. SetLastError lets callers
		/// read Marshal.GetLastWin32Error right after a failed call. The IntPtr overload takes a
		/// raw buffer of nServicesBufferCount entries, and the entry count comes back through the
		/// ref parameter.
		/// </summary>
		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetServices(IntPtr lpDevice, UInt16 nServicesBufferCount, IntPtr lpServicesBuffer, ref UInt16 nServicesBufferActual, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetServices(IntPtr lpDevice, UInt16 nServicesBufferCount, ref BthLeGattService[] lpServicesBuffer, ref UInt16 nServicesBufferActual, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetCharacteristics(IntPtr lpDevice, IntPtr oService, UInt16 nCharacteristicsBufferCount, IntPtr lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, UInt32 nFlags);

		/// <summary>
		/// The service struct is passed by value here, so it is copied into the call.
		/// </summary>
		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetCharacteristics(IntPtr lpDevice, BthLeGattService oService, UInt16 nCharacteristicsBufferCount, IntPtr lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, UInt32 nFlags);

		/// <summary>
		/// The ref form gives the call room for exactly one characteristic, so
		/// nCharacteristicsBufferCount should not exceed 1 with this overload.
		/// </summary>
		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetCharacteristics(IntPtr lpDevice, BthLeGattService oService, UInt16 nCharacteristicsBufferCount, ref BthLeGattCharacteristic lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetDescriptors(IntPtr lpDevice, IntPtr oCharacteristic, UInt16 nDescriptorsBufferCount, IntPtr lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetDescriptors(IntPtr lpDevice, BthLeGattCharacteristic oCharacteristic, UInt16 nDescriptorsBufferCount, IntPtr lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetDescriptors(IntPtr lpDevice, BthLeGattCharacteristic oCharacteristic, UInt16 nDescriptorsBufferCount, ref BthLeGattDescriptor lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, UInt32 nFlags);

		/// <summary>
		/// nCharacteristicValueSizeRequired receives a size through ref. The IntPtr form suits a
		/// caller-allocated block that MarshalIntPtrToCharacteristicValue can then read.
		/// </summary>
		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetCharacteristicValue(IntPtr lpDevice, IntPtr oCharacteristic, UInt32 nCharacteristicValueDataSize, IntPtr oCharacteristicValue, ref UInt16 nCharacteristicValueSizeRequired, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetCharacteristicValue(IntPtr lpDevice, BthLeGattCharacteristic oCharacteristic, UInt32 nCharacteristicValueDataSize, IntPtr oCharacteristicValue, ref UInt16 nCharacteristicValueSizeRequired, UInt32 nFlags);

		/// <summary>
		/// This overload marshals a fixed block of 4 + 512 bytes, so a value longer than 512 bytes
		/// cannot be held by it.
		/// </summary>
		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTGetCharacteristicValue(IntPtr lpDevice, BthLeGattCharacteristic oCharacteristic, UInt32 nCharacteristicValueDataSize, ref BthLeGattCharacteristicValue oCharacteristicValue, ref UInt16 nCharacteristicValueSizeRequired, UInt32 nFlags);

		/// <summary>
		/// Both write overloads pass the characteristic by ref. nReliableWriteContext is a 64-bit
		/// value, and the flags word takes the constants below.
		/// </summary>
		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTSetCharacteristicValue(System.IntPtr lpDevice, ref BthLeGattCharacteristic oCharacteristic, System.IntPtr oCharacteristicValue, UInt64 nReliableWriteContext, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTSetCharacteristicValue(System.IntPtr lpDevice, ref BthLeGattCharacteristic oCharacteristic, ref BthLeGattCharacteristicValue oCharacteristicValue, UInt64 nReliableWriteContext, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTSetDescriptorValue(IntPtr lpDevice, IntPtr oDescriptor, System.IntPtr oDescriptorValue, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTSetDescriptorValue(IntPtr lpDevice, IntPtr oDescriptor, ref BthLeGattDescriptorValue oDescriptorValue, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		public static extern uint BluetoothGATTSetDescriptorValue(IntPtr lpDevice, ref BthLeGattDescriptor oDescriptor, ref BthLeGattDescriptorValue oDescriptorValue, UInt32 nFlags);

		/// <summary>
		/// The handle written to lpEventHandle is the one BluetoothGATTUnregisterEvent takes to end
		/// the registration.
		/// </summary>
		[DllImport("bluetoothapis.dll", SetLastError = true)]
		public static extern uint BluetoothGATTRegisterEvent(IntPtr lpService, BthLeGattEventType nEventType, IntPtr lpEventParameterIn, IntPtr lpCallback, IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);

		#region Events

		internal enum BthLeGattEventType : int
		{
			/// <summary>
			/// The only event kind declared, with the value 0.
			/// </summary>
			CharacteristicValueChangedEvent = 0
		};
		/// <summary>
		/// The callback is stdcall, as the registration call is.
		/// </summary>
		[UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
		internal delegate void BthLeGattEventCallback(BthLeGattEventType nEventType, IntPtr lpEventOutParameter, IntPtr lpContext);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTRegisterEvent(IntPtr lpService, BthLeGattEventType nEventType, IntPtr lpEventParameterIn, ref BthLeGattEventCallback lpCallback, IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);

		/// <summary>
		/// The caller must hold a reference to the delegate for as long as the registration lasts.
		/// Native code keeps only a function pointer, and the garbage collector may otherwise
		/// reclaim an unreferenced delegate.
		/// </summary>
		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTRegisterEvent(IntPtr lpService, BthLeGattEventType nEventType, ref BluetoothGattValueChangedEventRegistration oEventParameterIn, BthLeGattEventCallback lpCallback, IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);

		/// <summary>
		/// The callback arrives as a raw pointer, such as one from
		/// Marshal.GetFunctionPointerForDelegate. The same lifetime rule applies to the delegate
		/// behind that pointer.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("bluetoothapis.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, SetLastError = true)]
		internal static extern uint BluetoothGATTRegisterEvent(IntPtr lpService, BthLeGattEventType nEventType, ref BluetoothGattValueChangedEventRegistration oEventParameterIn, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.FunctionPtr)] IntPtr lpCallback, IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);

		[DllImport("bluetoothapis.dll", SetLastError = true)]
		internal static extern uint BluetoothGATTUnregisterEvent(IntPtr lpEventHandle, UInt32 nFlags);

		#endregion

		#region Constants

		/// <summary>
		/// Each flag is a single bit, so flags combine with bitwise OR. For example, Encrypted |
		/// Authenticated = 3, while None (0) asks for no option.
		/// </summary>
		internal const UInt32 BluetoothGattFlagNone = 0;
		internal const UInt32 BluetoothGattFlagConnectionEncrypted = 1;
		internal const UInt32 BluetoothGattFlagConnectionAuthenticated = 2;
		internal const UInt32 BluetoothGattFlagForceReadFromDevice = 4;
		internal const UInt32 BluetoothGattFlagForceReadFromCache = 8;
		internal const UInt32 BluetoothGattFlagSignedWrite = 16;
		internal const UInt32 BluetoothGattFlagWriteWithoutResponse = 32;
		internal const UInt32 BluetoothGattFlagReturnAll = 64;

		#endregion

		#region Structs

		/// <summary>
		/// 20 bytes in all. The bool marshals as a 4-byte BOOL at offset 0, and the 2-byte
		/// ShortUuid and the 16-byte LongUuid overlap at offset 4. Read ShortUuid when IsShortUuid
		/// is set and LongUuid otherwise.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Pack = 1)]
		internal struct BthLeUuid
		{
			[FieldOffset(0)]
			public bool IsShortUuid;
			[FieldOffset(4)]
			public UInt16 ShortUuid;
			[FieldOffset(4)]
			public Guid LongUuid;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct BthLeGattService
		{
			public BthLeUuid ServiceUuid;
			public IntPtr AttributeHandle;
		}

		/// <summary>
		/// With Pack = 1 this is 4 + 20 + 2 + 2 + 8 single bytes = 36 bytes. Each Is/Has byte is a
		/// boolean flag.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct BthLeGattCharacteristic
		{
			public UInt32 ServiceHandle;
			public BthLeUuid CharacteristicUuid;
			public UInt16 AttributeHandle;
			public UInt16 CharacteristicValueHandle;
			public Byte IsBroadcastable;
			public Byte IsReadable;
			public Byte IsWritable;
			public Byte IsWritableWithoutResponse;
			public Byte IsSignedWritable;
			public Byte IsNotifiable;
			public Byte IsIndicatable;
			public Byte HasExtendedProperties;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct BthLeGattCharacteristicExtendedProperties
		{
			public Byte IsReliableWriteEnabled;
			public Byte IsAuxiliariesWritable;
		}

		/// <summary>
		/// 1 + 1 + 20 + 1 + 20 = 43 bytes, the largest member of the union in
		/// BthLeGattDescriptorValue, so it sets where DataSize lands there.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct BthLeGattCharacteristicFormat
		{
			public Byte Format;
			public Byte Exponent;
			public BthLeUuid Unit;
			public Byte Namespace;
			public BthLeUuid Description;
		}

		/// <summary>
		/// Numbered from 0 upward, so CustomDescriptor = 6.
		/// </summary>
		internal enum BthLeGattDescriptorType : int
		{
			CharacteristicExtendedProperties = 0,
			CharacteristicUserDescription,
			ClientCharacteristicConfiguration,
			ServerCharacteristicConfiguration,
			CharacteristicFormat,
			CharacteristicAggregateFormat,
			CustomDescriptor
		}
		/// <summary>
		/// 2 + 2 + 4 + 20 + 2 = 30 bytes with Pack = 1.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct BthLeGattDescriptor
		{
			public UInt16 ServiceHandle;
			public UInt16 CharacteristicHandle;
			public BthLeGattDescriptorType DescriptorType;
			public BthLeUuid DescriptorUuid;
			public UInt16 AttributeHandle;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct BthLeGattServerCharacteristicConfiguration
		{
			public Byte IsBroadcast;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct BthLeGattClientCharacteristicConfiguration
		{
			public Byte IsSubscribeToNotification;
			public Byte IsSubscribeToIndication;
		}

		/// <summary>
		/// Offsets traced: DescriptorType takes 0–3 and DescriptorUuid 4–23, so the union starts at
		/// 24. Its widest member, the 43-byte format struct, ends at 67, giving DataSize at 67 and
		/// Data at 71. Only the union member that matches DescriptorType holds meaningful bytes.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		internal struct BthLeGattDescriptorValue
		{
			[FieldOffset(0)]
			public BthLeGattDescriptorType DescriptorType;
			[FieldOffset(4)]
			public BthLeUuid DescriptorUuid;
			[FieldOffset(24)]
			public BthLeGattCharacteristicExtendedProperties CharacteristicExtendedProperties;
			[FieldOffset(24)]
			public BthLeGattClientCharacteristicConfiguration ClientCharacteristicConfiguration;
			[FieldOffset(24)]
			public BthLeGattServerCharacteristicConfiguration ServerCharacteristicConfiguration;
			[FieldOffset(24)]
			public BthLeGattCharacteristicFormat CharacteristicFormat;
			[FieldOffset(67)]
			public UInt32 DataSize;
			[FieldOffset(71)]
			public IntPtr Data;
		}

		// [CharacteristicValue]
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct BthLeGattCharacteristicValue
		{
			// ULONG
			public UInt32 DataSize;
			// UCHAR Data[ANYSIZE_ARRAY];
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = (512))]
			public byte[] Data;
		}

		// Define GUID to match Win32 structure
		internal struct GUID
		{
			/// <summary>
			/// 4 + 2 + 2 + 8 = 16 bytes, the size of System.Guid. Data4 must hold exactly 8 bytes
			/// to marshal.
			/// </summary>
			public Int32 Data1;
			public Int16 Data2;
			public Int16 Data3;
			// defined as unsigned char
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public Byte[] Data4;
		};

		// Contains UUID
		[StructLayout(LayoutKind.Explicit)]
		internal struct UuidValue
		{
			// Provide short UUID if not using GUID
			[FieldOffset(0)]
			public UInt16 ShortUuid;
			// Provide full GUID otherwise
			[FieldOffset(0)]
			public Guid LongUuid;
		}

		/// <summary>
		/// Exactly one characteristic is held inline, so a NumCharacteristics above 1 would
		/// describe entries this struct does not carry.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct BluetoothGattValueChangedEventRegistration
		{
			public UInt32 NumCharacteristics;
			public BthLeGattCharacteristic Characteristics;
		}

		internal struct BluetoothGattValueChangedEvent
		{
			public UInt16 ChangedAttributeHandle;
			/// <summary>
			/// Declared pointer-sized, so its width follows the process: 4 bytes in 32-bit
			/// processes and 8 in 64-bit ones.
			/// </summary>
			public System.IntPtr CharacteristicValueDataSize;
			public IntPtr CharacteristicValue;
		}

		#endregion

		/// <summary>
		/// Reads a native block laid out as a 4-byte count followed by that many data bytes. For
		/// example, a block starting with 3 yields DataSize = 3 and Data set to the 3 bytes at
		/// pointer + 4. A zero pointer yields DataSize 0 with Data left null.
		/// </summary>
		internal static BthLeGattCharacteristicValue MarshalIntPtrToCharacteristicValue(System.IntPtr lpCharacteristicValue)
		{
			BthLeGattCharacteristicValue ret = new BthLeGattCharacteristicValue();
			ret.DataSize = 0;
			if (lpCharacteristicValue != System.IntPtr.Zero)
			{
				int size = System.Runtime.InteropServices.Marshal.ReadInt32(lpCharacteristicValue);
				ret.DataSize = (uint)size;
				// A zero count leaves Data null rather than an empty array. Data is sized to the
				// count read, not to the 512 of the marshalled layout.
				if (ret.DataSize > 0)
				{
					// Skips the 4-byte count to reach the first data byte.
					IntPtr start = lpCharacteristicValue + System.Runtime.InteropServices.Marshal.SizeOf(typeof(UInt32));
					ret.Data = new byte[size];
					System.Runtime.InteropServices.Marshal.Copy(start, ret.Data, 0, (int)ret.DataSize);
				}
			}
			return ret;
		}
	}
}
