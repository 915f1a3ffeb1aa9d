/*
 * Declares the P/Invoke entry points into the native fingerprint library and the return and
 * parameter codes that Programa uses. Every import uses StdCall, handles travel as IntPtr, and
 * byte arrays are marshalled as buffers whose sizes are passed alongside them or by ref.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Envoltura del ZKFinger SDK (libzkfp.dll).
/// </summary>
static class ZkFingerprintNative
{
    /// <summary>
    /// The library is resolved at the first call, and if it is missing the call throws
    /// DllNotFoundException, which Iniciar catches.
    /// </summary>
    const string Dll = "libzkfp.dll";

    // Código de retorno de éxito del SDK.
    public const int OK = 0;

    // Parámetros que se piden a ZKFPM_GetParameters.
    public const int PARAM_IMAGEWIDTH = 1;
    public const int PARAM_IMAGEHEIGHT = 2;

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern int ZKFPM_Init();
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern int ZKFPM_Terminate();
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern int ZKFPM_GetDeviceCount();
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern IntPtr ZKFPM_OpenDevice(int index);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern int ZKFPM_CloseDevice(IntPtr hDevice);
    /// <summary>
    /// cbParamValue is in and out, and Programa sets it to 4 before each call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern int ZKFPM_GetParameters(IntPtr hDevice, int nParamCode, byte[] paramValue, ref int cbParamValue);
    /// <summary>
    /// cbTemplate carries the buffer capacity in, and Programa reads it back as the template
    /// length.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern int ZKFPM_AcquireFingerprint(IntPtr hDevice, byte[] fpImage, int cbFPImage, byte[] fpTemplate, ref int cbTemplate);
    /// <summary>
    /// Returns the cache handle that DBMatch and DBMerge take, which DBFree releases.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern IntPtr ZKFPM_DBInit();
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern int ZKFPM_DBFree(IntPtr hDBCache);
    /// <summary>
    /// The three input templates are passed without lengths, and only the output capacity goes by
    /// ref.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern int ZKFPM_DBMerge(IntPtr hDBCache, byte[] temp1, byte[] temp2, byte[] temp3, byte[] regTemp, ref int cbRegTemp);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] public static extern int ZKFPM_DBMatch(IntPtr hDBCache, byte[] template1, int cbTemplate1, byte[] template2, int cbTemplate2);
}
