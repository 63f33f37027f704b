/*
 * Exposes a native DES/DUKPT library as static delegate fields that are bound at run time to the
 * DLL matching the process bitness. The extern declarations in Native are not called directly; the
 * static constructor reads them by reflection, emits matching P/Invoke methods into an in-memory
 * assembly that points at the chosen DLL, and then builds one delegate per method from that
 * emitted type. Callers use the delegate fields, which the CLR fills before the first access to
 * any static member of the class, SubArray included. If binding throws, the message is written to
 * the console and every field not yet assigned stays null.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;



namespace JalleTro
{
    internal static class DUKPT3D
    {

        /// <summary>
        /// Non-public type produced by the static constructor that holds the emitted P/Invoke
        /// stubs; each delegate field is bound to one of its static methods, looked up by name.
        /// </summary>
        private static Type rtDll;

        // Delegate
        public static DES_Delegate DUKPT3D_DoDes2;
        /// <summary>
        /// Each field is assigned once in the static constructor from the emitted method of the
        /// same name. Its delegate type must match that method's signature exactly, or
        /// CreateDelegate throws and every later field in the constructor stays null.
        /// </summary>
        public static EncryptandCalMAC_Delegate EncryptandCalMAC;
        public static DecryptData_Delegate DecryptData;
        public static DUKPT3D_CMAC_Verify_Delegate DUKPT3D_CMAC_Verify;
        public static DUKPT3D_CMAC_Generate_Delegate DUKPT3D_CMAC_Generate;
        public static DUKPT3D_DES_Delegate DUKPT3D_DES;
        public static DUKPT3D_DES3_Delegate DUKPT3D_DES3;
        public static DUKPT3D_DESECB_Delegate DUKPT3D_DESECB;
        public static DUKPT3D_DESCBC_Delegate DUKPT3D_DESCBC;
        public static DUKPT3D_DecipherData_Delegate DUKPT3D_DecipherData;
        public static DUKPT3D_Decipher1Data_Delegate DUKPT3D_Decipher1Data;
        public static DUKPT3D_SEncryptDataCBC_Delegate DUKPT3D_SEncryptDataCBC;
        public static DUKPT3D_SDecryptDataCBC_Delegate DUKPT3D_SDecryptDataCBC;
        public static DUKPT3D_SEncryptDataECB_Delegate DUKPT3D_SEncryptDataECB;
        public static DUKPT3D_SDecryptDataECB_Delegate DUKPT3D_SDecryptDataECB;
        public static DUKPT3D_CalculateCBCMAC_Delegate DUKPT3D_CalculateCBCMAC;
        public static DUKPT3D_DeriveIK2_Delegate DUKPT3D_DeriveIK2;
        public static DUKPT3D_DeriveCurrentKey_Delegate DUKPT3D_DeriveCurrentKey;
        public static DUKPT3D_DeriveCurrentKeyFromBDK_Delegate DUKPT3D_DeriveCurrentKeyFromBDK;
        public static ntohll_Delegate ntohll;


        /// <summary>
        /// Serves as signature templates. The static constructor copies each public static method's
        /// name, return type, parameter types, parameter flags and implementation flags into a new
        /// P/Invoke method, so editing a declaration here changes what gets emitted. The library
        /// name in these DllImport attributes is not reused; the emitted method takes the file
        /// chosen by bitness and is declared StdCall with ANSI strings. Method names must stay
        /// unique, because the constructor finds each emitted method by name alone.
        /// </summary>
        internal class Native
        {
#region dukpt_functions
            /// <summary>
            /// SizeParamIndex is the zero-based position of the parameter that carries an array's
            /// element count. SessionKey's length therefore comes from SessionKeyLen at index 1,
            /// and pubResul's length comes from pResultLen at index 7, which is passed by
            /// reference.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int EncryptandCalMAC([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] SessionKey,
                                          int SessionKeyLen,
                                          [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] cmacKey,
                                          int cmacKeyLen,[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]  byte[] dataIn,
                                          int dataInLen,
                                          [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)]  byte[] pubResul,
                                          ref int pResultLen);

            /// <summary>
            /// Uses the same eight-parameter layout as EncryptandCalMAC, with pResultLen passed by
            /// reference next to the result buffer pubResul.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DecryptData([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]  byte[] SessionKey,
                                          int SessionKeyLen,
                                          [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]  byte[] cmacKey,
                                          int cmacKeyLen, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]  byte[] dataIn,
                                          int dataInLen,
                                          [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)]  byte[] pubResul,
                                          ref int pResultLen);

            /// <summary>
            /// Key and input lengths come from the count parameters at index 1 and 3, while the MAC
            /// to check is marshaled as a fixed 4-byte array.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_CMAC_Verify([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]  byte[] pubKey,
                                          int pubkeyLen,
                                          [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]  byte[] input,
                                          int inputLen,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 4)] byte[] receivedMac);
            /// <summary>
            /// Uses the verify entry's layout, except that pubCMAC is marshaled as 8 bytes rather
            /// than 4.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_CMAC_Generate([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]  byte[] pubKey,
                                          int pubkeyLen,
                                          [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]  byte[] input,
                                          int inputLen,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)] byte[] pubCMAC);

            /// <summary>
            /// Key, IV, input and output are each fixed 8-byte blocks. desOp and Mode are plain
            /// integers whose values are interpreted only by the native library.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_DES([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] desKey,
                                         [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] IV,
                                         [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] dataIn,
                                         [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] dataOut,
                                         int desOp,
                                         int Mode);

            /// <summary>
            /// Has the same signature as DUKPT3D_DES, including the 8-byte desKey declaration; only
            /// the exported name differs.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_DES3([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] desKey,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] IV,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] dataIn,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] dataOut,
                                          int desOp,
                                          int Mode);
            /// <summary>
            /// Takes no IV parameter, so key, input and output are the only buffers, each an 8-byte
            /// block, followed by desOp.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_DESECB([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] desKey,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] dataIn,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] dataOut,
                                          int desOp);

            /// <summary>
            /// Adds an 8-byte IV to the DUKPT3D_DESECB layout and, unlike DUKPT3D_DES, has no Mode
            /// argument.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_DESCBC([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] desKey,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] IV,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] dataIn,
                                          [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] dataOut,
                                          int desOp);

            /// <summary>
            /// Variable-length form in which every array has its own length parameter. dataOutLen
            /// goes by reference next to dataOut, so the caller allocates the output buffer before
            /// the call.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_DecipherData([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]  byte[] desKey,
                                           int desKeyLen,
                                           [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]  byte[] IV,
                                           int IVLen,
                                           [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]  byte[] dataIn,
                                           int dataInLen,
                                           [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)]  byte[] dataOut,
                                           ref int dataOutLen,
                                           int desOp,
                                           int desMode);

            /// <summary>
            /// Uses the same ten-parameter layout as DUKPT3D_DecipherData but binds to a separate
            /// export.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_Decipher1Data([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]  byte[] desKey,
                                            int desKeyLen,
                                            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]  byte[] IV,
                                            int IVLen,
                                            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]  byte[] dataIn,
                                            int dataInLen,
                                            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)]  byte[] dataOut,
                                            ref int dataOutLen,
                                            int desOp,
                                            int desMode);

            /// <summary>
            /// Key and IV are fixed 8-byte blocks, while the input and output lengths are passed
            /// explicitly. The output count at index 5 is a by-reference int.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_SEncryptDataCBC([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] desKey,
                                               [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] IV,
                                               [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]  byte[] dataIn,
                                               int dataInLen,
                                               [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]  byte[] dataOut,
                                               ref int dataOutLen);

            /// <summary>
            /// Mirrors DUKPT3D_SEncryptDataCBC parameter for parameter.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_SDecryptDataCBC([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] desKey,
                                               [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] IV,
                                               [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]  byte[] dataIn,
                                               int dataInLen,
                                               [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]  byte[] dataOut,
                                               ref int dataOutLen);

            /// <summary>
            /// Drops the IV, so the count parameters sit at index 2 and 4 instead of 3 and 5.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_SEncryptDataECB([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] desKey,
                                              [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]  byte[] dataIn,
                                              int dataInLen,
                                              [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)]  byte[] dataOut,
                                              ref int dataOutLen);

            /// <summary>
            /// Uses the same layout as DUKPT3D_SEncryptDataECB.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_SDecryptDataECB([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] desKey,
                                              [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]  byte[] dataIn,
                                              int dataInLen,
                                              [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)]  byte[] dataOut,
                                              ref int dataOutLen);

            /// <summary>
            /// Passes the key and data block as 64-bit integers by value instead of byte arrays,
            /// and returns the output block through an out parameter. Its delegate type is
            /// DES_Delegate rather than a name built from the method.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_DoDes2(UInt64 desKey, UInt64 desIn, out UInt64 desOut, int desMode);

            /// <summary>
            /// Takes three separate 8-byte key parts plus an 8-byte IV. iPaddingBytes is passed by
            /// reference, and the MAC buffer's element count comes from MACLen at index 8.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_CalculateCBCMAC([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pubKeyLeft,
                                               [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pubKeyRight,
                                               [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pubKeyLast,
                                               [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] IV,
                                               [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]  byte[] pubData2bMACed,
                                               int iData2bMACedLen,
                                               ref int iPaddingBytes,
                                               [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)]  byte[] pubMAC,
                                               int MACLen);

            /// <summary>
            /// Input and output key halves are 8 bytes each, and the KSN is a 10-byte array.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_DeriveIK2([MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pubBdk_l,
                                         [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pubBdk_r,
                                         [MarshalAs(UnmanagedType.LPArray, SizeConst = 10)]  byte[] pubKsn,
                                         [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pubIkey_l,
                                         [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pubIkey_r);

            /// <summary>
            /// perrstr is a caller-owned StringBuilder marshaled as a writable ANSI buffer, so its
            /// capacity must be set before the call to hold any text the native side writes.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_DeriveCurrentKey(DUKPT_KeyVariantType eKeyType,
                                              [MarshalAs(UnmanagedType.LPArray, SizeConst = 10)]  byte[] pIKSN,
                                              [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pLeftILPK,
                                              [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pRightILPK,
                                              [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pResultKeyLeft,
                                              [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pResultKeyRight,
                                              StringBuilder perrstr);

            /// <summary>
            /// Takes the 16-byte BDK as a single array instead of two 8-byte halves. It keeps the
            /// same 10-byte KSN, 8-byte result halves and StringBuilder error buffer as
            /// DUKPT3D_DeriveCurrentKey.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern int DUKPT3D_DeriveCurrentKeyFromBDK(DUKPT_KeyVariantType eKeyType,
                                                      [MarshalAs(UnmanagedType.LPArray, SizeConst = 16)]  byte[] pBDK,
                                                      [MarshalAs(UnmanagedType.LPArray, SizeConst = 10)]  byte[] pKSN,
                                                      [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pResultKeyLeft,
                                                      [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]  byte[] pResultKeyRight,
                                                      StringBuilder perrstr);

            /// <summary>
            /// Takes and returns a single 64-bit unsigned value, so no array marshaling is
            /// involved.
            /// </summary>
            [DllImport("DUKPT3D.DLL")]
            public static extern ulong ntohll(UInt64 iNumber);
#endregion
        }
        /// <summary>
        /// Returns a new array of length bytes copied from data starting at index; for example, a
        /// 10-byte array with index 2 and length 4 yields its bytes 2 through 5. Array.Copy throws
        /// if index plus length runs past the end of data. Because this is a static member, the
        /// first call also runs the static constructor.
        /// </summary>
        public static byte[] SubArray(byte[] data, int index, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        /// <summary>
        /// An 8-byte pointer identifies a 64-bit process and a 4-byte pointer a 32-bit one; the
        /// static constructor uses these two checks to pick the DLL file.
        /// </summary>
        public static bool Is64bitProcess() => IntPtr.Size == 8;
        public static bool Is32bitProcess() => IntPtr.Size == 4;

        /// <summary>
        /// Runs once per application domain. Exceptions are caught and only their message is
        /// printed, so the type initializer itself never fails; fields assigned before the
        /// exception stay usable, and the rest stay null.
        /// </summary>
        static DUKPT3D()
        {

            // Keeps its initial value if the pointer size is neither 4 nor 8.
            string dllname = "";
            try
            {

                // A 32-bit process gets DUKPT3D.DLL and a 64-bit process gets DUKPT3Dx64.DLL. The
                // loader looks for the file only when a delegate is first invoked, so a missing
                // DLL shows up as an exception at call time rather than in this constructor.
                if (Is32bitProcess()) { dllname = "DUKPT3D.DLL"; }
                else if (Is64bitProcess()) { dllname = "DUKPT3Dx64.DLL"; }
                // Reflection for "DllImport"
                AssemblyName asmName = new AssemblyName("DUKPT3D");
                // AssemblyBuilderAccess.Run keeps the emitted assembly in memory only.
                AssemblyBuilder asmBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Run);
                ModuleBuilder modBuilder = asmBuilder.DefineDynamicModule("DUKPT3DRT");
                // Because the emitted type is non-public, its methods are reached only through the
                // reflection lookups below.
                TypeBuilder typeBuilder = modBuilder.DefineType("DUKPT3DLIB", TypeAttributes.NotPublic);
                // Without FlattenHierarchy, only Native's own public static methods are returned,
                // which are the extern declarations; each gets one emitted counterpart.
                MethodInfo[] nmis = typeof(Native).GetMethods(BindingFlags.Static | BindingFlags.Public);
                foreach (MethodInfo nmi in nmis)
                {
                    ParameterInfo[] pars = nmi.GetParameters();
                    int parslen = pars.Length;
                    Type[] pts = new Type[parslen];
                    ParameterAttributes[] attrs = new ParameterAttributes[parslen];
                    // Collects each parameter's type for the new signature and its attribute
                    // flags, such as Out on out parameters, for DefineParameter below.
                    for (int i = 0; i < parslen; i++)
                    {
                        pts[i] = pars[i].ParameterType;
                        attrs[i] = pars[i].Attributes;
                    }
                    // Keeps the template's name, method attributes, managed calling convention and
                    // return type. The DLL comes from dllname, and the method is forced to StdCall
                    // with the ANSI character set, which governs how StringBuilder arguments are
                    // converted.
                    MethodBuilder mb = typeBuilder.DefinePInvokeMethod(nmi.Name, dllname, nmi.Attributes, nmi.CallingConvention, nmi.ReturnType, pts, CallingConvention.StdCall, CharSet.Ansi);
                    for (int i = 0; i < parslen; i++)
                        mb.DefineParameter(i + 1, attrs[i], pars[i].Name);
                    // Copies the template's implementation flags, including PreserveSig, which
                    // DllImport declarations carry by default, so each native int result is
                    // returned as a value rather than turned into an exception.
                    mb.SetImplementationFlags(nmi.GetMethodImplementationFlags());
                }

                // CreateType finalizes the emitted type; after this, no more methods can be added,
                // and rtDll can be queried by reflection.
                rtDll = typeBuilder.CreateType();

                // GetMethod matches by name only, so two same-named methods in Native would make
                // this lookup throw. A null result from a missing name makes CreateDelegate throw,
                // and that ends binding.
                DUKPT3D_DoDes2 = Delegate.CreateDelegate(typeof(DES_Delegate), rtDll.GetMethod("DUKPT3D_DoDes2")) as DES_Delegate;

                EncryptandCalMAC = Delegate.CreateDelegate(typeof(EncryptandCalMAC_Delegate), rtDll.GetMethod("EncryptandCalMAC")) as EncryptandCalMAC_Delegate;

                DecryptData = Delegate.CreateDelegate(typeof(DecryptData_Delegate), rtDll.GetMethod("DecryptData")) as DecryptData_Delegate;

                DUKPT3D_CMAC_Verify = Delegate.CreateDelegate(typeof(DUKPT3D_CMAC_Verify_Delegate), rtDll.GetMethod("DUKPT3D_CMAC_Verify")) as DUKPT3D_CMAC_Verify_Delegate;

                DUKPT3D_CMAC_Generate = Delegate.CreateDelegate(typeof(DUKPT3D_CMAC_Generate_Delegate), rtDll.GetMethod("DUKPT3D_CMAC_Generate")) as DUKPT3D_CMAC_Generate_Delegate;

                DUKPT3D_DES = Delegate.CreateDelegate(typeof(DUKPT3D_DES_Delegate), rtDll.GetMethod("DUKPT3D_DES")) as DUKPT3D_DES_Delegate;

                DUKPT3D_DES3 = Delegate.CreateDelegate(typeof(DUKPT3D_DES3_Delegate), rtDll.GetMethod("DUKPT3D_DES3")) as DUKPT3D_DES3_Delegate;

                DUKPT3D_DESECB = Delegate.CreateDelegate(typeof(DUKPT3D_DESECB_Delegate), rtDll.GetMethod("DUKPT3D_DESECB")) as DUKPT3D_DESECB_Delegate;

                DUKPT3D_DESCBC = Delegate.CreateDelegate(typeof(DUKPT3D_DESCBC_Delegate), rtDll.GetMethod("DUKPT3D_DESCBC")) as DUKPT3D_DESCBC_Delegate;

                DUKPT3D_DecipherData = Delegate.CreateDelegate(typeof(DUKPT3D_DecipherData_Delegate), rtDll.GetMethod("DUKPT3D_DecipherData")) as DUKPT3D_DecipherData_Delegate;


                DUKPT3D_Decipher1Data = Delegate.CreateDelegate(typeof(DUKPT3D_Decipher1Data_Delegate), rtDll.GetMethod("DUKPT3D_Decipher1Data")) as DUKPT3D_Decipher1Data_Delegate;


                DUKPT3D_SEncryptDataCBC = Delegate.CreateDelegate(typeof(DUKPT3D_SEncryptDataCBC_Delegate), rtDll.GetMethod("DUKPT3D_SEncryptDataCBC")) as DUKPT3D_SEncryptDataCBC_Delegate;

                DUKPT3D_SDecryptDataCBC = Delegate.CreateDelegate(typeof(DUKPT3D_SDecryptDataCBC_Delegate), rtDll.GetMethod("DUKPT3D_SDecryptDataCBC")) as DUKPT3D_SDecryptDataCBC_Delegate;

                DUKPT3D_SEncryptDataECB = Delegate.CreateDelegate(typeof(DUKPT3D_SEncryptDataECB_Delegate), rtDll.GetMethod("DUKPT3D_SEncryptDataECB")) as DUKPT3D_SEncryptDataECB_Delegate;

                DUKPT3D_SDecryptDataECB = Delegate.CreateDelegate(typeof(DUKPT3D_SDecryptDataECB_Delegate), rtDll.GetMethod("DUKPT3D_SDecryptDataECB")) as DUKPT3D_SDecryptDataECB_Delegate;

                DUKPT3D_CalculateCBCMAC = Delegate.CreateDelegate(typeof(DUKPT3D_CalculateCBCMAC_Delegate), rtDll.GetMethod("DUKPT3D_CalculateCBCMAC")) as DUKPT3D_CalculateCBCMAC_Delegate;

                DUKPT3D_DeriveIK2 = Delegate.CreateDelegate(typeof(DUKPT3D_DeriveIK2_Delegate), rtDll.GetMethod("DUKPT3D_DeriveIK2")) as DUKPT3D_DeriveIK2_Delegate;


                DUKPT3D_DeriveCurrentKey = Delegate.CreateDelegate(typeof(DUKPT3D_DeriveCurrentKey_Delegate), rtDll.GetMethod("DUKPT3D_DeriveCurrentKey")) as DUKPT3D_DeriveCurrentKey_Delegate;

                DUKPT3D_DeriveCurrentKeyFromBDK = Delegate.CreateDelegate(typeof(DUKPT3D_DeriveCurrentKeyFromBDK_Delegate), rtDll.GetMethod("DUKPT3D_DeriveCurrentKeyFromBDK")) as DUKPT3D_DeriveCurrentKeyFromBDK_Delegate;

                // Last binding; if any earlier lookup or CreateDelegate call threw, this field and
                // every other field not yet reached remain null.
                ntohll = Delegate.CreateDelegate(typeof(ntohll_Delegate), rtDll.GetMethod("ntohll")) as ntohll_Delegate;

            }
            catch(Exception e) { Console.WriteLine(e.Message); }
        }

        /// <summary>
        /// These delegate types mirror the Native signatures parameter for parameter, because
        /// CreateDelegate over a static method requires matching parameter and return types.
        /// Marshaling is decided by the emitted method, not by these declarations.
        /// </summary>
        public delegate int EncryptandCalMAC_Delegate(byte[] SessionKey,
                                          int SessionKeyLen,
                                          byte[] cmacKey,
                                          int cmacKeyLen, byte[] dataIn,
                                          int dataInLen,
                                          byte[] pubResul,
                                          ref int pResultLen);
        public delegate int DecryptData_Delegate(byte[] SessionKey,
                                          int SessionKeyLen,
                                          byte[] cmacKey,
                                          int cmacKeyLen, byte[] dataIn,
                                          int dataInLen,
                                          byte[] pubResul,
                                          ref int pResultLen);
        public delegate int DUKPT3D_CMAC_Verify_Delegate(byte[] pubKey,
                                          int pubkeyLen,
                                          byte[] input,
                                          int inputLen,
                                          byte[] receivedMac);
        public delegate int DUKPT3D_CMAC_Generate_Delegate(byte[] pubKey,
                                          int pubkeyLen,
                                          byte[] input,
                                          int inputLen,
                                          byte[] pubCMAC);

        public delegate int DUKPT3D_DES_Delegate(byte[] desKey,
                                         byte[] IV,
                                         byte[] dataIn,
                                         byte[] dataOut,
                                         int desOp,
                                         int Mode);
        public delegate int DUKPT3D_DES3_Delegate(byte[] desKey,
                                          byte[] IV,
                                          byte[] dataIn,
                                          byte[] dataOut,
                                          int desOp,
                                          int Mode);

        public delegate int DUKPT3D_DESECB_Delegate(byte[] desKey,
                                          byte[] dataIn,
                                          byte[] dataOut,
                                          int desOp);

        public delegate int DUKPT3D_DESCBC_Delegate(byte[] desKey,
                                          byte[] IV,
                                          byte[] dataIn,
                                          byte[] dataOut,
                                          int desOp);

        /// <summary>
        /// ref int stays ref because the emitted parameter type is int&amp;, which only a ref or
        /// out parameter matches.
        /// </summary>
        public delegate int DUKPT3D_DecipherData_Delegate(byte[] desKey,
                                           int desKeyLen,
                                           byte[] IV,
                                           int IVLen,
                                           byte[] dataIn,
                                           int dataInLen,
                                           byte[] dataOut,
                                           ref int dataOutLen,
                                           int desOp,
                                           int desMode);

        public delegate int DUKPT3D_Decipher1Data_Delegate(byte[] desKey,
                                            int desKeyLen,
                                            byte[] IV,
                                            int IVLen,
                                            byte[] dataIn,
                                            int dataInLen,
                                            byte[] dataOut,
                                            ref int dataOutLen,
                                            int desOp,
                                            int desMode);

        public delegate int DUKPT3D_SEncryptDataCBC_Delegate(byte[] desKey,
                                               byte[] IV,
                                               byte[] dataIn,
                                               int dataInLen,
                                               byte[] dataOut,
                                               ref int dataOutLen);

        public delegate int DUKPT3D_SDecryptDataCBC_Delegate(byte[] desKey,
                                               byte[] IV,
                                               byte[] dataIn,
                                               int dataInLen,
                                               byte[] dataOut,
                                               ref int dataOutLen);

        public delegate int DUKPT3D_SEncryptDataECB_Delegate(byte[] desKey,
                                              byte[] dataIn,
                                              int dataInLen,
                                              byte[] dataOut,
                                              ref int dataOutLen);

        public delegate int DUKPT3D_SDecryptDataECB_Delegate(byte[] desKey,
                                              byte[] dataIn,
                                              int dataInLen,
                                              byte[] dataOut,
                                              ref int dataOutLen);

        public delegate int DUKPT3D_CalculateCBCMAC_Delegate(byte[] pubKeyLeft,
                                               byte[] pubKeyRight,
                                               byte[] pubKeyLast,
                                               byte[] IV,
                                               byte[] pubData2bMACed,
                                               int iData2bMACedLen,
                                               ref int iPaddingBytes,
                                               byte[] pubMAC,
                                               int MACLen);
        public delegate int DUKPT3D_DeriveIK2_Delegate(byte[] pubBdk_l,
                                         byte[] pubBdk_r,
                                         byte[] pubKsn,
                                         byte[] pubIkey_l,
                                         byte[] pubIkey_r);

        /// <summary>
        /// Must use the same DUKPT_KeyVariantType as the Native declaration, or CreateDelegate
        /// rejects the signature.
        /// </summary>
        public delegate int DUKPT3D_DeriveCurrentKey_Delegate(DUKPT_KeyVariantType eKeyType,
                                              byte[] pIKSN,
                                              byte[] pLeftILPK,
                                              byte[] pRightILPK,
                                              byte[] pResultKeyLeft,
                                              byte[] pResultKeyRight,
                                              StringBuilder perrstr);

        public delegate int DUKPT3D_DeriveCurrentKeyFromBDK_Delegate(DUKPT_KeyVariantType eKeyType,
                                                      byte[] pBDK,
                                                      byte[] pKSN,
                                                      byte[] pResultKeyLeft,
                                                      byte[] pResultKeyRight,
                                                      StringBuilder perrstr);

        /// <summary>
        /// Uses ulong where Native uses UInt64; both name System.UInt64, so the signatures match
        /// for DUKPT3D_DoDes2.
        /// </summary>
        public delegate int DES_Delegate(ulong desKey, ulong desIn, out ulong desOut, int desMode);

        public delegate UInt64 ntohll_Delegate(UInt64 iNumber);
    }
}
