/*
 * Runs ONNX models through the onnxruntime C API, loading the library at run time with
 * LoadLibraryW and GetProcAddress on Windows or dlopen and dlsym on Unix. InitApi fetches the API
 * function table once and creates the environment, memory-info and allocator handles that every
 * session shares. Each call then goes through Fn, which turns a table slot into a delegate. Run
 * creates one session per model path on first use, wraps the caller's arrays as tensors over
 * pinned memory, requests the first output and copies back a float slice. All of this runs under
 * one lock, so calls from different threads are serialised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// Traduzione OFFLINE con modelli OPUS-MT.
// - Inferenza con onnxruntime.dll, che resta sul disco dell'utente e si carica a
//   runtime: nessun link statico.
// - Tokenizzatore spm.model interpretato a mano (niente libreria sentencepiece).
//
// Coppie multi-lingua: se non c'e' un modello diretto si passa per l'inglese.

internal static class TrOrt
{
    // Chiamate native di onnxruntime.dll. Se la DLL non supporta la versione
    // richiesta dell'interfaccia si segnala invece di crashare.
    const int ApiVersion = 17;

    /// <summary>
    /// Set once in InitApi and reused by every later call. api stays zero until a table has been
    /// obtained.
    /// </summary>
    static IntPtr api, env, memInfo, alloc;
    /// <summary>
    /// Sessions are keyed by model path and kept for the rest of the process.
    /// </summary>
    static readonly Dictionary<string, Sess> sessions = new Dictionary<string, Sess>();
    static readonly object gate = new object();

    /// <summary>
    /// S is the session handle. In and Out hold name pointers from the allocator, which RunD
    /// receives directly. InNames are managed copies used to match caller inputs.
    /// </summary>
    sealed class Sess { public IntPtr S; public IntPtr[] In, Out; public string[] InNames; }

    /// <summary>
    /// Run matches these to session inputs by name, so their order in the array does not matter and
    /// extra entries are ignored.
    /// </summary>
    public class Input
    {
        public string Name;
        public Array Data;      // long[] (token) o float[] (stati nascosti)
        public long[] Shape;
        public Input(string n, Array d, long[] s) { Name = n; Data = d; Shape = s; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibraryW(string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    static extern IntPtr GetProcAddress(IntPtr h, string name);
    // Su Linux il caricatore della piattaforma: dlopen/dlsym.
    static readonly bool Unix = Environment.OSVersion.Platform == PlatformID.Unix;
    [DllImport("libdl.so.2")] static extern IntPtr dlopen(string path, int flags);
    [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr h, string name);

    /// <summary>
    /// Reads the pointer-sized entry at slot idx of the function table and wraps it in delegate
    /// type T. A new delegate is built on every call.
    /// </summary>
    static T Fn<T>(int idx) where T : class
    {
        return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(api, idx * IntPtr.Size), typeof(T)) as T;
    }

    /// <summary>
    /// A zero status means success. Otherwise the message is read, the status is released and the
    /// message is thrown, so each wrapped call either succeeds or throws.
    /// </summary>
    static void Check(IntPtr status)
    {
        if (status == IntPtr.Zero) return;
        string msg = Marshal.PtrToStringAnsi(Fn<GetMsgD>(2)(status));
        Fn<ReleaseD>(93)(status);
        throw new Exception("onnxruntime: " + msg);
    }

    // Ordine delle voci di OrtApi (onnxruntime_c_api.h): indice 2 e' GetErrorMessage.
    static void InitApi()
    {
        // Returns early once the table is set, so each Run call can invoke it freely.
        if (api != IntPtr.Zero) return;
        if (!File.Exists(TrParts.DllPath))
            throw new Exception("onnxruntime non e' stato scaricato.");
        IntPtr lib = Unix ? dlopen(TrParts.DllPath, 2 /*RTLD_NOW*/) : LoadLibraryW(TrParts.DllPath);
        if (lib == IntPtr.Zero) throw new Exception("Impossibile caricare onnxruntime.dll.");
        IntPtr baseFn = Unix ? dlsym(lib, "OrtGetApiBase") : GetProcAddress(lib, "OrtGetApiBase");
        if (baseFn == IntPtr.Zero) throw new Exception("onnxruntime.dll non e' valido.");
        IntPtr b = ((GetApiBaseD)Marshal.GetDelegateForFunctionPointer(baseFn, typeof(GetApiBaseD)))();
        // The first field of the structure returned by OrtGetApiBase is the pointer that is then
        // called with ApiVersion.
        IntPtr getApi = Marshal.ReadIntPtr(b, 0);
        IntPtr a = ((GetApiD)Marshal.GetDelegateForFunctionPointer(getApi, typeof(GetApiD)))(ApiVersion);
        if (a == IntPtr.Zero) throw new Exception("onnxruntime.dll non supporta la versione richiesta dell'interfaccia.");
        // api is assigned only after GetApi succeeds, so a failed load leaves it zero and the next
        // call tries again.
        api = a;
        Check(Fn<CreateEnvD>(3)(3, "nd", out env));
        Check(Fn<CreateMemD>(69)(1, 0, out memInfo));
        Check(Fn<GetAllocD>(78)(out alloc));
    }

    public static float[] Run(string modelPath, Input[] inputs, long outOffset, int outLength)
    {
        Sess s;
        lock (gate)
        {
            InitApi();
            if (!sessions.TryGetValue(modelPath, out s))
            {
                IntPtr opts; Check(Fn<CreateOptsD>(10)(out opts));
                IntPtr sess;
                try
                {
                    // The value passed is the processor count clamped to 1..8; for example, 12
                    // cores give 8.
                    Check(Fn<SetIntD>(24)(opts, Math.Max(1, Math.Min(Environment.ProcessorCount, 8))));
                    Check(Fn<SetIntD>(23)(opts, 99)); // ORT_ENABLE_ALL
                    // ORTCHAR_T is wchar_t on Windows and UTF-8 char on Linux.
                    Check(Unix ? Fn<CreateSessionU8D>(7)(env, System.Text.Encoding.UTF8.GetBytes(modelPath + "\0"), opts, out sess)
                        : Fn<CreateSessionD>(7)(env, modelPath, opts, out sess));
                }
                finally { Fn<ReleaseD>(100)(opts); }
                UIntPtr nin, nout;
                Check(Fn<GetCountD>(30)(sess, out nin));
                Check(Fn<GetCountD>(31)(sess, out nout));
                s = new Sess { S = sess, In = new IntPtr[(int)nin], Out = new IntPtr[(int)nout], InNames = new string[(int)nin] };
                for (int i = 0; i < (int)nin; i++)
                {
                    // The name pointers stay allocated because every later RunD call passes s.In.
                    Check(Fn<GetNameD>(36)(sess, (UIntPtr)i, alloc, out s.In[i]));
                    s.InNames[i] = Marshal.PtrToStringAnsi(s.In[i]);
                }
                for (int i = 0; i < (int)nout; i++)
                    Check(Fn<GetNameD>(37)(sess, (UIntPtr)i, alloc, out s.Out[i]));
                sessions[modelPath] = s;
            }
            int n = s.In.Length;
            GCHandle[] pinned = new GCHandle[n];
            IntPtr[] tensors = new IntPtr[n];
            IntPtr[] outVals = new IntPtr[1];
            try
            {
                for (int i = 0; i < n; i++)
                {
                    Input inp = null;
                    // If several inputs share a name, the last one wins. A missing name throws
                    // before any tensor is run.
                    foreach (Input cand in inputs) if (cand.Name == s.InNames[i]) inp = cand;
                    if (inp == null) throw new ArgumentException("Manca l'ingresso " + s.InNames[i]);
                    // Pinning stops the garbage collector from moving the array while the tensor
                    // points into it. The handle is freed in finally.
                    pinned[i] = GCHandle.Alloc(inp.Data, GCHandleType.Pinned);
                    bool isLong = inp.Data is long[];
                    int elem = isLong ? 7 /*INT64*/ : 1 /*FLOAT*/;
                    // Byte length is element count times 8 for long[] or 4 otherwise; for example,
                    // a long[] of 5 gives 40 bytes.
                    Check(Fn<CreateTensorD>(49)(memInfo, pinned[i].AddrOfPinnedObject(),
                        (UIntPtr)(inp.Data.Length * (isLong ? 8 : 4)), inp.Shape, (UIntPtr)inp.Shape.Length, elem, out tensors[i]));
                }
                Check(Fn<RunD>(9)(s.S, IntPtr.Zero, s.In, tensors, (UIntPtr)n, new[] { s.Out[0] }, (UIntPtr)1, outVals));
                IntPtr dataPtr; Check(Fn<GetDataD>(51)(outVals[0], out dataPtr));
                float[] res = new float[outLength];
                // outOffset counts floats, so it is multiplied by 4 bytes. The copy must finish
                // before finally releases the output value.
                Marshal.Copy(new IntPtr(dataPtr.ToInt64() + outOffset * 4L), res, 0, outLength);
                return res;
            }
            finally
            {
                for (int i = 0; i < n; i++)
                {
                    if (pinned[i].IsAllocated) pinned[i].Free();
                    if (tensors[i] != IntPtr.Zero) Fn<ReleaseD>(96)(tensors[i]);
                }
                if (outVals[0] != IntPtr.Zero) Fn<ReleaseD>(96)(outVals[0]);
            }
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr SetIntD(IntPtr o, int v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void ReleaseD(IntPtr o);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetApiBaseD();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetApiD(uint v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetMsgD(IntPtr st);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateEnvD(int level, [MarshalAs(UnmanagedType.LPStr)] string id, out IntPtr env);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateMemD(int a, int m, out IntPtr mi);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetAllocD(out IntPtr a);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateOptsD(out IntPtr o);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateSessionD(IntPtr env, [MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr opts, out IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateSessionU8D(IntPtr env, byte[] path, IntPtr opts, out IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr CreateTensorD(IntPtr mi, IntPtr data, System.UIntPtr bytes, long[] shape, System.UIntPtr n, int type, out IntPtr val);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetCountD(IntPtr s, out System.UIntPtr n);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetNameD(IntPtr s, System.UIntPtr i, IntPtr alloc, out IntPtr name);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr RunD(IntPtr s, IntPtr ro, IntPtr[] inNames, IntPtr[] ins, System.UIntPtr nIn, IntPtr[] outNames, System.UIntPtr nOut, IntPtr[] outs);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr GetDataD(IntPtr v, out IntPtr d);
}
