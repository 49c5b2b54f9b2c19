/*
 * Loads a native wrapper library from the folder that holds the running assembly, then binds its
 * exports to static delegate fields so the rest of the add-in can call them like ordinary methods.
 * setup has to run first. It stores the library handle in pDll and resolves each export by name
 * through resolveFunctionPointer. Until an export is resolved, its delegate field is null, and
 * invoking it throws a NullReferenceException. Because the class is static, the handle, every
 * delegate and the connected flag are shared by the whole process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace KeyShot11SwAddIn
{
    static class SceneApiWrapper
    {
        /// <summary>
        /// Holds the module handle returned by LoadLibrary in setup. It is IntPtr.Zero before setup
        /// runs or when loading fails, and resolveFunctionPointer looks every export up in this
        /// handle.
        /// </summary>
        static IntPtr pDll;

        /// <summary>
        /// Names four negative codes, -1 through -4. Casting an int result to this type gives a
        /// named member only for those four values; any other value casts to an unnamed enum value
        /// without error.
        /// </summary>
        public enum ConnectErrors
        {
            luxERROR_UNKNOWN = -1,
            luxERROR_NO_LIVE_LINKING_AVAILABLE = -2,
            luxERROR_KEYSHOT_EXECUTABLE_NOT_FOUND = -3,
            luxERROR_COULD_NOT_START_KEYSHOT = -4
        }

        /// <summary>
        /// Every delegate type below carries this attribute. It makes the delegate built by
        /// GetDelegateForFunctionPointer use the cdecl convention, in which the caller pops the
        /// arguments. If the export used a different convention, a 32-bit process would end up with
        /// an unbalanced stack.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addControlPointFunction(double x, double y, double z, double w);
        public static addControlPointFunction addControlPoint;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addFrameFunction(Int32 ms, double[] transform);
        public static addFrameFunction addFrame;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addIesLightFunction([MarshalAs(UnmanagedType.LPWStr)]string name, [MarshalAs(UnmanagedType.LPWStr)]string ies);
        public static addIesLightFunction addIesLight;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addLineLightFunction([MarshalAs(UnmanagedType.LPWStr)]string name, float intensity, float length, float width);
        public static addLineLightFunction addLineLight;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addNormalFunction(float n0, float n1, float n2);
        public static addNormalFunction addNormal;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addPointLightFunction([MarshalAs(UnmanagedType.LPWStr)]string name, float intensity, float[] rgb);
        public static addPointLightFunction addPointLight;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTriangleFunction(int i0, int i1, int i2);
        public static addTriangleFunction addTriangle;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTrimControlPointFunction(double u, double v, double w);
        public static addTrimControlPointFunction addTrimControlPoint;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTrimCurveFunction(int nedges, int isInside);
        public static addTrimCurveFunction addTrimCurve;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTrimKnotFunction(double knot);
        public static addTrimKnotFunction addTrimKnot;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTrimNumKnotsFunction(int numKnots);
        public static addTrimNumKnotsFunction addTrimNumKnots;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addUKnotFunction(double uKnot);
        public static addUKnotFunction addUKnot;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addUVFunction(float uv0, float uv1);
        public static addUVFunction addUV;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addVertexFunction(float v0, float v1, float v2);
        public static addVertexFunction addVertex;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addVKnotFunction(double vKnot);
        public static addVKnotFunction addVKnot;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginAnimationFunction([MarshalAs(UnmanagedType.LPWStr)]string name, float startTime, float duration, bool interpolate);
        public static beginAnimationFunction beginAnimation;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginCameraFunction([MarshalAs(UnmanagedType.LPWStr)]string name);
        public static beginCameraFunction beginCamera;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginGroupFunction([MarshalAs(UnmanagedType.LPWStr)]string name);
        public static beginGroupFunction beginGroup;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginInstanceObjectFunction([MarshalAs(UnmanagedType.LPWStr)]string name);
        public static beginInstanceObjectFunction beginInstanceObject;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginNURBSObjectFunction([MarshalAs(UnmanagedType.LPWStr)]string name);
        public static beginNURBSObjectFunction beginNURBSObject;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginTriangleObjectFunction([MarshalAs(UnmanagedType.LPWStr)]string name);
        public static beginTriangleObjectFunction beginTriangleObject;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginTrimFunction();
        public static beginTrimFunction beginTrim;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void closeFileFunction();
        public static closeFileFunction closeFile;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int connectFunction([MarshalAs(UnmanagedType.LPWStr)]string name, StringBuilder str, int len, int upVector, float meterScale, int minVersion, int maxVersion, bool update, [MarshalAs(UnmanagedType.LPWStr)]string activeCameraName, int id, string currentVersion);
        public static connectFunction connect;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void disconnectFunction();
        public static disconnectFunction disconnect;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endAnimationFunction();
        public static endAnimationFunction endAnimation;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endCameraFunction();
        public static endCameraFunction endCamera;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endGroupFunction();
        public static endGroupFunction endGroup;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endInstanceObjectFunction();
        public static endInstanceObjectFunction endInstanceObject;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endNURBSObjectFunction(ref int instanceId, bool define);
        public static endNURBSObjectFunction endNURBSObject;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endTriangleObjectFunction(ref int instanceId, bool define);
        public static endTriangleObjectFunction endTriangleObject;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endTrimFunction();
        public static endTrimFunction endTrim;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void getVersionFunction(StringBuilder str, int len);
        public static getVersionFunction getVersion;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int openFileFunction([MarshalAs(UnmanagedType.LPWStr)]string file, [MarshalAs(UnmanagedType.LPWStr)]string name, int upVector, float meterScale, [MarshalAs(UnmanagedType.LPWStr)]string activeCamName, int id);
        public static openFileFunction openFile;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int probeKeyShotFunction([MarshalAs(UnmanagedType.LPWStr)]string name, int minVersion, int maxVersion, bool update, ref bool hadModel);
        public static probeKeyShotFunction probeKeyShot;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setCameraFunction(float eyeX, float eyeY, float eyeZ, float dirX, float dirY, float dirZ, float upX, float upY, float upZ, bool ortho, float fov);
        public static setCameraFunction setCamera;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setDiffuseFunction(Int32 id, [MarshalAs(UnmanagedType.LPWStr)]string name, float r, float g, float b);
        public static setDiffuseFunction setDiffuse;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setEmissiveFunction(Int32 id, [MarshalAs(UnmanagedType.LPWStr)]string name);
        public static setEmissiveFunction setEmissive;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setFlagsFunction(int flags);
        public static setFlagsFunction setFlags;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setFolderFunction([MarshalAs(UnmanagedType.LPWStr)]string folder);
        public static setFolderFunction setFolder;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setGenericFunction(Int32 id, [MarshalAs(UnmanagedType.LPWStr)]string name, [MarshalAs(UnmanagedType.LPWStr)]string texturePath, bool blend, [MarshalAs(UnmanagedType.LPWStr)]string bumpPath, float r, float g, float b);
        public static setGenericFunction setGeneric;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setGlassFunction(Int32 id, [MarshalAs(UnmanagedType.LPWStr)]string name, float r, float g, float b);
        public static setGlassFunction setGlass;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setInstanceIdFunction(int instanceId);
        public static setInstanceIdFunction setInstanceId;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setKnotDomainFunction(double umin, double umax, double vmin, double vmax);
        public static setKnotDomainFunction setKnotDomain;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setMaterialFunction(Int32 id);
        public static setMaterialFunction setMaterial;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setMetalFunction(Int32 id, [MarshalAs(UnmanagedType.LPWStr)]string name, float r, float g, float b);
        public static setMetalFunction setMetal;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setOrderUVFunction(int uOrder, int vOrder);
        public static setOrderUVFunction setOrderUV;
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setPlasticFunction(Int32 id, [MarshalAs(UnmanagedType.LPWStr)]string name, float r, float g, float b);
        public static setPlasticFunction setPlastic;
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setProgressFunction([MarshalAs(UnmanagedType.LPWStr)]string message, float progress);
        public static setProgressFunction setProgress;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setTrimDomainFunction(double min, double max);
        public static setTrimDomainFunction setTrimDomain;
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setTrimOrderFunction(int n);
        public static setTrimOrderFunction setTrimOrder;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void transformFunction(double[] transform);
        public static transformFunction transform;

        /// <summary>
        /// Returns the directory holding the executing assembly, which setup uses to locate the
        /// wrapper DLL next to it. CodeBase is a file URI. UriBuilder parses it, and
        /// UnescapeDataString decodes percent-escapes so that, for example, a space written as %20
        /// becomes a real space. GetDirectoryName then drops the file name.
        /// </summary>
        public static string getCurrentDirectory()
        {
            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            return System.IO.Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Looks up export name in pDll and, if found, wraps it in a delegate of type T. On failure
        /// it returns false and leaves func unchanged, so the field keeps its earlier value. T must
        /// be a delegate type, or GetDelegateForFunctionPointer throws.
        /// </summary>
        static bool resolveFunctionPointer<T>(string name, ref T func) 
        {
            IntPtr ptr = NativeMethods.GetProcAddress(pDll, name);
            // GetProcAddress returns zero when the loaded module has no export with exactly this
            // name.
            if (ptr == IntPtr.Zero) return false;
            // The result is typed Delegate, and C# cannot convert it directly to an unconstrained
            // T, so it is boxed to object first and then cast.
            func = (T)(object)Marshal.GetDelegateForFunctionPointer(ptr, typeof(T));
            return true;
        }

        /// <summary>
        /// Returns true only if the DLL loads and every listed export resolves. The local named
        /// error actually holds true while all steps so far have succeeded.
        /// </summary>
        public static bool setup()
        {
            string currentDir = getCurrentDirectory();
            // Windows accepts the forward slash as a path separator, so the concatenated path
            // works as written. LoadLibrary returns zero if the file is missing or cannot be
            // loaded.
            pDll = NativeMethods.LoadLibrary(currentDir + "/solidworks_sceneapi_wrapper.dll");
            if (pDll == IntPtr.Zero) return false;

            bool error = true;
            // Because && short-circuits, the first failed lookup stops all later
            // resolveFunctionPointer calls. The fields after it stay null even when their exports
            // exist, and a false result does not say which export was missing. The export
            // connectToKeyshot binds to the field connect; the others use matching names.
            error = error && resolveFunctionPointer("connectToKeyshot", ref connect);
            error = error && resolveFunctionPointer("disconnect", ref disconnect);
            error = error && resolveFunctionPointer("openFile", ref openFile);
            error = error && resolveFunctionPointer("closeFile", ref closeFile);
            error = error && resolveFunctionPointer("probeKeyShot", ref probeKeyShot);
            error = error && resolveFunctionPointer("beginTriangleObject", ref beginTriangleObject);
            error = error && resolveFunctionPointer("endTriangleObject", ref endTriangleObject);
            error = error && resolveFunctionPointer("addTriangle", ref addTriangle);
            error = error && resolveFunctionPointer("addVertex", ref addVertex);
            error = error && resolveFunctionPointer("addNormal", ref addNormal);
            error = error && resolveFunctionPointer("addUV", ref addUV);
            error = error && resolveFunctionPointer("beginNURBSObject", ref beginNURBSObject);
            error = error && resolveFunctionPointer("endNURBSObject", ref endNURBSObject);
            error = error && resolveFunctionPointer("setKnotDomain", ref setKnotDomain);
            error = error && resolveFunctionPointer("setOrderUV", ref setOrderUV);
            error = error && resolveFunctionPointer("addUKnot", ref addUKnot);
            error = error && resolveFunctionPointer("addVKnot", ref addVKnot);
            error = error && resolveFunctionPointer("addControlPoint", ref addControlPoint);
            error = error && resolveFunctionPointer("beginTrim", ref beginTrim);
            error = error && resolveFunctionPointer("endTrim", ref endTrim);
            error = error && resolveFunctionPointer("addTrimCurve", ref addTrimCurve);
            error = error && resolveFunctionPointer("setTrimDomain", ref setTrimDomain);
            error = error && resolveFunctionPointer("setTrimOrder", ref setTrimOrder);
            error = error && resolveFunctionPointer("addTrimNumKnots", ref addTrimNumKnots);
            error = error && resolveFunctionPointer("addTrimKnot", ref addTrimKnot);
            error = error && resolveFunctionPointer("addTrimControlPoint", ref addTrimControlPoint);
            error = error && resolveFunctionPointer("beginInstanceObject", ref beginInstanceObject);
            error = error && resolveFunctionPointer("endInstanceObject", ref endInstanceObject);
            error = error && resolveFunctionPointer("setInstanceId", ref setInstanceId);
            error = error && resolveFunctionPointer("beginGroup", ref beginGroup);
            error = error && resolveFunctionPointer("endGroup", ref endGroup);
            error = error && resolveFunctionPointer("setFlags", ref setFlags);
            error = error && resolveFunctionPointer("setFolder", ref setFolder);
            error = error && resolveFunctionPointer("beginAnimation", ref beginAnimation);
            error = error && resolveFunctionPointer("endAnimation", ref endAnimation);
            error = error && resolveFunctionPointer("addFrame", ref addFrame);
            error = error && resolveFunctionPointer("transform", ref transform);
            error = error && resolveFunctionPointer("setEmissive", ref setEmissive);
            error = error && resolveFunctionPointer("setMetal", ref setMetal);
            error = error && resolveFunctionPointer("setPlastic", ref setPlastic);
            error = error && resolveFunctionPointer("setGlass", ref setGlass);
            error = error && resolveFunctionPointer("setDiffuse", ref setDiffuse);
            error = error && resolveFunctionPointer("setGeneric", ref setGeneric);
            error = error && resolveFunctionPointer("setMaterial", ref setMaterial);
            error = error && resolveFunctionPointer("beginCamera", ref beginCamera);
            error = error && resolveFunctionPointer("endCamera", ref endCamera);
            error = error && resolveFunctionPointer("setCamera", ref setCamera);
            error = error && resolveFunctionPointer("addPointLight", ref addPointLight);
            error = error && resolveFunctionPointer("addLineLight", ref addLineLight);
            error = error && resolveFunctionPointer("addIesLight", ref addIesLight);
            error = error && resolveFunctionPointer("setProgress", ref setProgress);
            error = error && resolveFunctionPointer("getVersion", ref getVersion);
            // true means pDll is loaded and every delegate above is bound. false leaves a partial
            // set of bound fields, which callers should not use.
            return error;
        }

        /// <summary>
        /// Starts false, and nothing in this class assigns it, so its value depends entirely on
        /// callers that update it around connect and disconnect.
        /// </summary>
        public static bool connected = false;
    }
}
