// Stand-in for the CAD host's API (not the real CAD system): the types and members that the add-in
// calls, answering from documents read from a document file (JSON; see the README). Lengths are
// in meters and angles in radians, as the host's API gives them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using SolidWorks.Interop.swconst;
using SwMotionStudy;

namespace SolidWorks.Interop.swpublish
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.SwCommands
{
    /// <summary>The add-in imports this namespace and uses none of its commands.</summary>
    public enum swCommands_e { }
}

namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swInConfigurationOpts_e { swThisConfiguration = 1 }
    public enum swBodyType_e { swAllBodies = -1 }
    public enum swBodyInfo_e { swNormalBody_e = 0, swUserBody_e = 1 }
    public enum swComponentSuppressionState_e { swComponentSuppressed = 0, swComponentLightweight = 1, swComponentResolved = 3, swComponentFullyLightweight = 4 }
    public enum swLengthUnit_e { swMM = 0, swCM = 1, swMETER = 2, swINCHES = 3, swFEET = 4, swFEETINCHES = 5, swANGSTROM = 6, swNANOMETER = 7, swMICRON = 8, swMIL = 9, swUIN = 10 }
    public enum swSelectType_e { swSelFACES = 2, swSelCOMPONENTS = 20 }
}

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        object ActiveDoc { get; }
        void GetBuildNumbers(out string BaseVersion, out string CurrentVersion);
        string GetCurrentWorkingDirectory();
        object GetMathUtility();
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinInstance, int Cookie);
        int AddMenuItem5(int DocumentType, int Cookie, string MenuItem, int Position, string CallbackFunction, string EnableMethod, string HintString, string BitmapFileName);
        bool RemoveMenu(int DocType, string MenuItemString, string CallbackFcnAndModule);
    }

    /// <summary>The host application: the active document and the add-in's menu items.</summary>
    public class SldWorks : ISldWorks
    {
        readonly List<Tuple<int, string, string>> menuItems = new List<Tuple<int, string, string>>();
        object addin;

        public object ActiveDoc { get; private set; }

        /// <summary>Opens a document file; it becomes the active document.</summary>
        public void OpenDoc(string file)
        {
            ActiveDoc = Doc.Load(file);
        }

        /// <summary>Clicks the menu item of that name for the active document's type.</summary>
        public void ClickMenuItem(string name)
        {
            int docType = ActiveDoc == null ? 0 : ((ModelDoc2)ActiveDoc).GetType();
            var item = menuItems.FirstOrDefault(m => m.Item1 == docType && m.Item2.Split('@')[0] == name);
            if (item == null)
                throw new ArgumentException("No menu item " + name + " for this document");
            try
            {
                addin.GetType().GetMethod(item.Item3).Invoke(addin, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        /// <summary>
        /// Both outputs are a fixed build string here, whereas the host reports the build it is
        /// actually running.
        /// </summary>
        public void GetBuildNumbers(out string BaseVersion, out string CurrentVersion)
        {
            BaseVersion = CurrentVersion = "sw2024_SP0";
        }

        public string GetCurrentWorkingDirectory()
        {
            return Environment.CurrentDirectory + Path.DirectorySeparatorChar;
        }

        public object GetMathUtility()
        {
            return new MathUtility();
        }

        /// <summary>
        /// ModuleHandle and Cookie are ignored, and the instance is kept only so ClickMenuItem can
        /// call its methods by name; the host uses the cookie to tie menu callbacks to the add-in.
        /// </summary>
        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinInstance, int Cookie)
        {
            addin = AddinInstance;
            return true;
        }

        /// <summary>
        /// Cookie, Position, EnableMethod, HintString and BitmapFileName are ignored. The item is
        /// only kept in this list for ClickMenuItem, where the host would put it on its menus, and
        /// the returned value is the number of items registered so far.
        /// </summary>
        public int AddMenuItem5(int DocumentType, int Cookie, string MenuItem, int Position, string CallbackFunction, string EnableMethod, string HintString, string BitmapFileName)
        {
            menuItems.Add(Tuple.Create(DocumentType, MenuItem, CallbackFunction));
            return menuItems.Count;
        }

        public bool RemoveMenu(int DocType, string MenuItemString, string CallbackFcnAndModule)
        {
            return menuItems.RemoveAll(m => m.Item1 == DocType && m.Item2 == MenuItemString) > 0;
        }
    }

    public interface ModelDoc2
    {
        int GetType();
        string GetPathName();
        object GetUnits();
        ModelDocExtension Extension { get; }
        ConfigurationManager ConfigurationManager { get; }
        IModelView ActiveView { get; }
        object SelectionManager { get; }
        Feature FirstFeature();
    }

    public interface AssemblyDoc
    {
        object[] GetComponents(bool ToplevelOnly);
        void ResolveAllLightWeightComponents(bool WarnUser);
    }

    public interface ModelDocExtension
    {
        object GetRenderMaterials2(int Options, object Config);
        object GetMotionStudyManager();
        Camera GetCameraById(int Id);
    }

    public interface ConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
    }

    public interface Configuration
    {
        object GetRootComponent3(bool Resolve);
    }

    public interface IModelView
    {
        Camera Camera { get; }
        bool SetCameraByName(string CameraName);
    }

    public interface SelectionMgr
    {
        int GetSelectedObjectCount2(int Mark);
        int GetSelectedObjectType3(int Index, int Mark);
        object GetSelectedObjectsComponent4(int Index, int Mark);
        object GetSelectedObject6(int Index, int Mark);
    }

    /// <summary>
    /// One document of the file: the opened one, or a part or sub-assembly that its components
    /// place (listed under "documents" by path). It serves all the views of a document that the
    /// add-in asks for: extension, configuration, view, selection and motion studies.
    /// </summary>
    public class Doc : ModelDoc2, AssemblyDoc, ModelDocExtension, ConfigurationManager, Configuration, IModelView, SelectionMgr, MotionStudyManager
    {
        [JsonProperty("path")] internal string path = "";
        [JsonProperty("type")] internal string type = "part";
        [JsonProperty("unit")] internal string unit = "meter";
        [JsonProperty("documents")] internal Dictionary<string, Doc> documents = new Dictionary<string, Doc>();
        [JsonProperty("components")] internal List<Component2> components = new List<Component2>();
        [JsonProperty("bodies")] internal List<Body2> bodies = new List<Body2>();
        [JsonProperty("materials")] internal List<RenderMaterial> materials = new List<RenderMaterial>();
        [JsonProperty("cameras")] internal List<Camera> cameras = new List<Camera>();
        [JsonProperty("view")] internal string view;
        [JsonProperty("studies")] internal List<MotionStudy> studies = new List<MotionStudy>();
        [JsonProperty("selection")] internal List<Dictionary<string, string>> selection = new List<Dictionary<string, string>>();
        static readonly Dictionary<string, object> read = new Dictionary<string, object>();
        Component2 root;
        Feature firstFeature;
        readonly Dictionary<string, Feature> features = new Dictionary<string, Feature>();
        List<Tuple<Component2, object>> selected;

        internal static Doc Load(string file)
        {
            Doc doc = JsonConvert.DeserializeObject<Doc>(File.ReadAllText(file));
            foreach (var entry in doc.documents)
                entry.Value.Link(entry.Key, doc);
            doc.Link(doc.path, doc);
            return doc;
        }

        /// <summary>Joins what the file names: components to their documents, faces to features,
        /// materials to their entities, cameras, selection and studies to this document.</summary>
        void Link(string path_, Doc file)
        {
            path = path_;
            root = new Component2 { children = components };
            root.Link(null, this, file);
            foreach (Body2 body in bodies)
                body.faces = body.faces.Select((f, i) => Same(path + "|" + body.Name + "|" + i + JsonConvert.SerializeObject(f), f)).ToArray();
            materials = materials.Select(m => Same(path + "|" + JsonConvert.SerializeObject(m), m)).ToList();
            foreach (Face2 face in bodies.SelectMany(b => b.faces).Where(f => f.featureName != null))
            {
                if (!features.ContainsKey(face.featureName))
                    features[face.featureName] = new Feature { Name = face.featureName, typeName = "Feature", id = features.Count + 1 };
                face.feature = features[face.featureName];
            }
            foreach (RenderMaterial mat in materials)
                mat.entities = mat.on.Select(Entity).ToArray();
            firstFeature = new Feature { Name = "Lights, Cameras and Scene", typeName = "FeatureFolder" };
            Feature last = null;
            foreach (Camera cam in cameras)
            {
                cam.ID = cameras.IndexOf(cam);
                var feature = new Feature { Name = cam.name, typeName = "CameraFeature" };
                if (last == null)
                    firstFeature.firstSub = feature;
                else
                    last.next = feature;
                last = feature;
            }
            Camera = cameras.FirstOrDefault(c => c.name == view);
            selected = selection.Select(s => Tuple.Create(FindComponent(s["component"]), s.ContainsKey("face") ? Entity("face:" + s["face"]) : null)).ToList();
            foreach (MotionStudy study in studies)
                study.doc = this;
        }

        /// <summary>A face or material read again unchanged, in a document of the same path, is the
        /// object read before, as the host hands out one object for each entity.</summary>
        static T Same<T>(string key, T fresh)
        {
            if (!read.ContainsKey(key))
                read[key] = fresh;
            return (T)read[key];
        }

        /// <summary>An entity of this document: "document", "component:NAME", "body:NAME",
        /// "face:BODY:INDEX" or "feature:NAME".</summary>
        object Entity(string name)
        {
            string[] parts = name.Split(':');
            switch (parts[0])
            {
                case "document": return this;
                case "component": return FindComponent(parts[1]);
                case "body": return bodies.Single(b => b.Name == parts[1]);
                case "face": return bodies.Single(b => b.Name == parts[1]).faces[int.Parse(parts[2])];
                case "feature": return features[parts[1]];
                default: throw new InvalidDataException("Unknown entity " + name);
            }
        }

        internal Component2 FindComponent(string name2)
        {
            return root.AllComponents().Single(c => c.Name2 == name2);
        }

        internal IEnumerable<Body2> Bodies => type == "part" ? bodies : Enumerable.Empty<Body2>();

        public new int GetType()
        {
            return (int)Enum.Parse(typeof(swDocumentTypes_e), "swDoc" + type, true);
        }

        public string GetPathName()
        {
            return path;
        }

        /// <summary>
        /// Only the length unit is filled in. The other four entries, which the host fills from its
        /// other unit settings, are always 0 here.
        /// </summary>
        public object GetUnits()
        {
            return new short[] { (short)(swLengthUnit_e)Enum.Parse(typeof(swLengthUnit_e), "sw" + unit, true), 0, 0, 0, 0 };
        }

        public ModelDocExtension Extension => this;
        public ConfigurationManager ConfigurationManager => this;
        public Configuration ActiveConfiguration => this;
        public IModelView ActiveView => this;
        public object SelectionManager => this;

        public Feature FirstFeature()
        {
            return firstFeature;
        }

        /// <summary>
        /// Resolve is ignored, so lightweight components stay lightweight here; in the host, true
        /// resolves them.
        /// </summary>
        public object GetRootComponent3(bool Resolve)
        {
            return root;
        }

        public object[] GetComponents(bool ToplevelOnly)
        {
            return (ToplevelOnly ? components : root.AllComponents().Skip(1)).ToArray<object>();
        }

        /// <summary>
        /// WarnUser is ignored and no message is ever shown; each lightweight component just
        /// becomes resolved.
        /// </summary>
        public void ResolveAllLightWeightComponents(bool WarnUser)
        {
            foreach (Component2 comp in root.AllComponents().Where(c => c.Lightweight))
                comp.state = "resolved";
        }

        /// <summary>
        /// Options and Config are ignored, so every material of the document comes back for any
        /// configuration, unlike the host, which selects materials by them.
        /// </summary>
        public object GetRenderMaterials2(int Options, object Config)
        {
            return materials.ToArray<object>();
        }

        public object GetMotionStudyManager()
        {
            return this;
        }

        public Camera GetCameraById(int Id)
        {
            return cameras[Id];
        }

        public Camera Camera { get; private set; }

        public bool SetCameraByName(string CameraName)
        {
            Camera = cameras.FirstOrDefault(c => c.name == CameraName) ?? Camera;
            return Camera != null && Camera.name == CameraName;
        }

        /// <summary>
        /// Mark is ignored in all four selection calls, so every selected item counts, where the
        /// host filters the selection by mark. Index is 1-based here, as in the host.
        /// </summary>
        public int GetSelectedObjectCount2(int Mark)
        {
            return selected.Count;
        }

        public int GetSelectedObjectType3(int Index, int Mark)
        {
            return (int)(selected[Index - 1].Item2 == null ? swSelectType_e.swSelCOMPONENTS : swSelectType_e.swSelFACES);
        }

        public object GetSelectedObjectsComponent4(int Index, int Mark)
        {
            return selected[Index - 1].Item1;
        }

        public object GetSelectedObject6(int Index, int Mark)
        {
            return selected[Index - 1].Item2 ?? selected[Index - 1].Item1;
        }

        public int GetMotionStudyCount()
        {
            return studies.Count;
        }

        public object GetMotionStudyNames()
        {
            return studies.Select(s => s.Name).ToArray();
        }

        public object GetMotionStudy(string Name)
        {
            return studies.FirstOrDefault(s => s.Name == Name);
        }
    }

    /// <summary>
    /// A component, placed relative to its parent (rotation rows, translation, scale). The root
    /// component of a document has no name and no placement.
    /// </summary>
    public class Component2
    {
        [JsonProperty("name")] internal string name = "";
        [JsonProperty("path")] internal string path;
        [JsonProperty("config")] internal string config = "Default";
        [JsonProperty("visible")] internal bool visible = true;
        [JsonProperty("state")] internal string state = "resolved";
        [JsonProperty("rotation")] internal double[] rotation = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        [JsonProperty("translation")] internal double[] translation = { 0, 0, 0 };
        [JsonProperty("scale")] internal double scale = 1;
        [JsonProperty("children")] internal List<Component2> children = new List<Component2>();
        Component2 parent;
        Doc doc, file;
        bool isRoot;

        internal void Link(Component2 parent_, Doc doc_, Doc file_)
        {
            isRoot = doc_ != null;
            parent = parent_;
            file = file_;
            doc = doc_;
            if (!isRoot)
                file.documents.TryGetValue(path, out doc);
            foreach (Component2 child in children)
                child.Link(isRoot ? null : this, null, file);
        }

        internal IEnumerable<Component2> AllComponents()
        {
            return new[] { this }.Concat(children.SelectMany(c => c.AllComponents()));
        }

        internal bool Lightweight => GetSuppression() == (int)swComponentSuppressionState_e.swComponentLightweight || GetSuppression() == (int)swComponentSuppressionState_e.swComponentFullyLightweight;

        public string Name2 => isRoot ? "" : (parent == null ? name : parent.Name2 + "/" + name);

        public int Visible => visible ? 1 : 0;

        public string ReferencedConfiguration => config;

        public int GetSuppression()
        {
            return (int)Enum.Parse(typeof(swComponentSuppressionState_e), "swComponent" + state, true);
        }

        public string GetSelectByIDString()
        {
            return isRoot ? "" : Name2 + "@" + Path.GetFileNameWithoutExtension(file.path.Replace('\\', '/'));
        }

        /// <summary>Null for a lightweight component, whose document is not loaded.</summary>
        public object GetModelDoc2()
        {
            return Lightweight ? null : doc;
        }

        public object GetRenderMaterials2(int Options, object Config)
        {
            return doc?.GetRenderMaterials2(Options, Config);
        }

        /// <summary>
        /// BodyType is ignored, unlike the host, which filters by it. All bodies of a part document
        /// come back, with wire bodies marked as user bodies in BodiesInfo, while a component whose
        /// document is an assembly gives none.
        /// </summary>
        public object GetBodies3(int BodyType, out object BodiesInfo)
        {
            Body2[] bodies = doc == null ? new Body2[0] : doc.Bodies.ToArray();
            BodiesInfo = bodies.Select(b => (int)(b.wire ? swBodyInfo_e.swUserBody_e : swBodyInfo_e.swNormalBody_e)).ToArray();
            return bodies.Length == 0 ? null : bodies;
        }

        public object GetChildren()
        {
            return children.ToArray<object>();
        }

        public Component2 GetParent()
        {
            return parent;
        }

        /// <summary>This component's placement composed with its parents'; null for the root.</summary>
        public MathTransform GetTotalTransform(bool ForPositioning)
        {
            if (isRoot)
                return null;
            double[] data = new double[16];
            rotation.CopyTo(data, 0);
            translation.CopyTo(data, 9);
            data[12] = scale;
            MathTransform local = new MathTransform(data);
            return parent == null ? local : local.Multiply(parent.GetTotalTransform(ForPositioning));
        }
    }

    public class Body2
    {
        [JsonProperty("name")] public string Name { get; internal set; }
        [JsonProperty("visible")] public bool Visible { get; internal set; } = true;
        [JsonProperty("wire")] internal bool wire;
        [JsonProperty("stamp")] internal int stamp;
        [JsonProperty("faces")] internal Face2[] faces = new Face2[0];

        public object GetFaces()
        {
            return faces;
        }

        public string GetSelectionId()
        {
            return Name;
        }

        public int GetUpdateStamp()
        {
            return stamp;
        }
    }

    /// <summary>A face: its tessellation (9 floats a triangle), and where given a NURBS surface.</summary>
    public class Face2
    {
        [JsonProperty("feature")] internal string featureName;
        [JsonProperty("triangles")] internal float[] triangles = new float[0];
        [JsonProperty("normals")] internal float[] normals;
        [JsonProperty("uvs")] internal double[] uvs;
        [JsonProperty("nurbs")] internal Nurbs nurbs;
        internal Feature feature;

        public int GetTessTriangleCount()
        {
            return triangles.Length / 9;
        }

        public object GetTessTriangles(bool NoConversion)
        {
            return triangles;
        }

        public object GetTessNorms()
        {
            return normals;
        }

        public object GetTessTextures()
        {
            return uvs;
        }

        public object GetFeature()
        {
            return feature;
        }

        /// <summary>
        /// WantCubic and WantNRational are ignored here and in GetTrimCurves2. The packed data is
        /// the file's NURBS as given, whereas the host converts the curves to cubic or non-rational
        /// form on request.
        /// </summary>
        public int IGetTrimCurveSize2(int WantCubic, int WantNRational)
        {
            return nurbs == null ? 0 : nurbs.Pack().Length;
        }

        public object GetTrimCurves2(bool WantCubic, bool WantNRational)
        {
            return nurbs?.Pack();
        }
    }

    /// <summary>A NURBS surface with its trim loops; counts follow from knots and orders.</summary>
    class Nurbs
    {
        internal class Trim
        {
            [JsonProperty("order")] internal int order;
            [JsonProperty("dim")] internal int dim = 2;
            [JsonProperty("periodic")] internal bool periodic;
            [JsonProperty("knots")] internal double[] knots;
            [JsonProperty("points")] internal double[] points;
        }
        [JsonProperty("dim")] internal int dim = 3;
        [JsonProperty("uOrder")] internal int uOrder;
        [JsonProperty("vOrder")] internal int vOrder;
        [JsonProperty("uPeriodic")] internal bool uPeriodic;
        [JsonProperty("vPeriodic")] internal bool vPeriodic;
        [JsonProperty("uKnots")] internal double[] uKnots;
        [JsonProperty("vKnots")] internal double[] vKnots;
        [JsonProperty("points")] internal double[] points;
        [JsonProperty("loops")] internal List<List<Trim>> loops = new List<List<Trim>>();

        /// <summary>
        /// Packs the surface and its trims into doubles: counts two to a double (16-bit halves in
        /// its low and high 32 bits), then loops, trims' orders and sizes, trims' knots and
        /// points, the surface's dimension, orders, point counts, periodicity, knots and points.
        /// </summary>
        internal double[] Pack()
        {
            var trims = loops.SelectMany(l => l).ToList();
            var data = new List<double> { Two(loops.Count, trims.Count) };
            for (int i = 0; i < loops.Count; i += 2)
                data.Add(Two(loops[i].Count, i + 1 < loops.Count ? loops[i + 1].Count : 0));
            foreach (Trim trim in trims)
            {
                data.Add(Two(trim.order, trim.periodic ? 1 : 0));
                data.Add(Two(trim.dim, trim.points.Length / trim.dim));
            }
            data.AddRange(trims.SelectMany(t => t.knots));
            data.AddRange(trims.SelectMany(t => t.points));
            data.Add(Two(dim, 0));
            data.Add(Two(uOrder, vOrder));
            data.Add(Two(uKnots.Length - uOrder, vKnots.Length - vOrder));
            data.Add(Two(uPeriodic ? 1 : 0, vPeriodic ? 1 : 0));
            data.AddRange(uKnots);
            data.AddRange(vKnots);
            data.AddRange(points);
            return data.ToArray();
        }

        static double Two(int low, int high)
        {
            return BitConverter.Int64BitsToDouble((uint)low | ((long)high << 32));
        }
    }

    public interface IFeature
    {
        Feature GetFirstSubFeature();
        Feature GetNextFeature();
    }

    public class Feature : IFeature
    {
        internal string typeName;
        internal int id;
        internal Feature firstSub, next;

        public string Name { get; internal set; }

        public int GetID()
        {
            return id;
        }

        public string GetTypeName()
        {
            return typeName;
        }

        public Feature GetFirstSubFeature()
        {
            return firstSub;
        }

        public Feature GetNextFeature()
        {
            return next;
        }

        public Feature GetNextSubFeature()
        {
            return next;
        }
    }

    /// <summary>A render material and the entities of its document that it is applied to.</summary>
    public class RenderMaterial
    {
        [JsonProperty("file")] public string FileName { get; internal set; }
        [JsonProperty("colorForm")] public int ColorForm { get; internal set; }
        [JsonProperty("colors")] internal int[] colors = { 0, 0, 0 };
        [JsonProperty("texture")] public string TextureFilename { get; internal set; } = "";
        [JsonProperty("bump")] public string BumpTextureFilename { get; internal set; } = "";
        [JsonProperty("on")] internal string[] on = new string[0];
        internal object[] entities;

        public int SecondaryColor => colors[1];
        public int TertiaryColor => colors[2];

        public object GetEntities()
        {
            return entities;
        }
    }

    public class Camera
    {
        [JsonProperty("name")] internal string name;
        [JsonProperty("position")] internal double[] position;
        [JsonProperty("view")] internal double[] view;
        [JsonProperty("up")] internal double[] up;
        [JsonProperty("perspective")] public bool Perspective { get; internal set; } = true;
        [JsonProperty("fov")] public double FieldOfViewAngle { get; internal set; } = 0.5;

        public int ID { get; internal set; }

        public MathPoint GetPosition()
        {
            return new MathPoint((double[])position.Clone());
        }

        public MathVector GetViewVector()
        {
            return new MathVector((double[])view.Clone());
        }

        public MathVector GetUpVector()
        {
            return new MathVector((double[])up.Clone());
        }
    }

    public class MathUtility
    {
        public object CreateTransform(object ArrayDataIn)
        {
            return new MathTransform((double[])ArrayDataIn);
        }
    }

    /// <summary>
    /// Rotation rows R (0-8), translation T (9-11) and scale s (12): a point p goes to p R s + T.
    /// </summary>
    public class MathTransform
    {
        public double[] ArrayData { get; private set; }

        internal MathTransform(double[] data)
        {
            ArrayData = data;
        }

        /// <summary>This transform, then the other.</summary>
        public MathTransform Multiply(MathTransform other)
        {
            double[] a = ArrayData, b = other.ArrayData, m = new double[16];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    for (int k = 0; k < 3; k++)
                        m[i * 3 + j] += a[i * 3 + k] * b[k * 3 + j];
                    m[9 + j] += a[9 + i] * b[i * 3 + j] * b[12];
                }
            }
            for (int j = 0; j < 3; j++)
                m[9 + j] += b[9 + j];
            m[12] = a[12] * b[12];
            return new MathTransform(m);
        }

        public MathTransform Inverse()
        {
            double[] a = ArrayData, m = new double[16];
            double det = a[0] * (a[4] * a[8] - a[5] * a[7]) - a[1] * (a[3] * a[8] - a[5] * a[6]) + a[2] * (a[3] * a[7] - a[4] * a[6]);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int r1 = (j + 1) % 3, r2 = (j + 2) % 3, c1 = (i + 1) % 3, c2 = (i + 2) % 3;
                    m[i * 3 + j] = (a[r1 * 3 + c1] * a[r2 * 3 + c2] - a[r1 * 3 + c2] * a[r2 * 3 + c1]) / det;
                }
            }
            m[12] = 1 / a[12];
            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 3; i++)
                    m[9 + j] -= a[9 + i] * m[i * 3 + j] * m[12];
            return new MathTransform(m);
        }
    }

    public class MathVector
    {
        public double[] ArrayData { get; private set; }

        internal MathVector(double[] data)
        {
            ArrayData = data;
        }
    }

    public class MathPoint
    {
        public double[] ArrayData { get; private set; }

        internal MathPoint(double[] data)
        {
            ArrayData = data;
        }

        public MathPoint IAddVector(MathVector vector)
        {
            return new MathPoint(ArrayData.Select((v, i) => v + vector.ArrayData[i]).ToArray());
        }

        public MathPoint IScale(double scale)
        {
            return new MathPoint(ArrayData.Select(v => v * scale).ToArray());
        }
    }
}

namespace SwMotionStudy
{
    using SolidWorks.Interop.sldworks;

    public interface MotionStudyManager
    {
        int GetMotionStudyCount();
        object GetMotionStudyNames();
        object GetMotionStudy(string Name);
    }

    /// <summary>
    /// A motion study whose keys place components (translation, rotation) and cameras (position,
    /// view, up) over time; between keys each value moves linearly.
    /// </summary>
    public class MotionStudy
    {
        internal class Key
        {
            [JsonProperty("time")] internal double time;
            [JsonProperty("component")] internal string component;
            [JsonProperty("camera")] internal string camera;
            [JsonProperty("translation")] internal double[] translation;
            [JsonProperty("rotation")] internal double[] rotation;
            [JsonProperty("position")] internal double[] position;
            [JsonProperty("view")] internal double[] view;
            [JsonProperty("up")] internal double[] up;
        }
        [JsonProperty("name")] public string Name { get; internal set; }
        [JsonProperty("type")] public int StudyType { get; internal set; } = 1;
        [JsonProperty("active")] public bool IsActive { get; internal set; } = true;
        [JsonProperty("duration")] internal double duration;
        [JsonProperty("fps")] internal double fps = 30;
        [JsonProperty("keys")] internal List<Key> keys = new List<Key>();
        internal Doc doc;
        double time;

        public double GetDuration()
        {
            return duration;
        }

        public double GetTime()
        {
            return time;
        }

        /// <summary>
        /// StudyType is ignored here; only the study's frame rate is answered.
        /// </summary>
        public MotionStudyProperties GetProperties(int StudyType)
        {
            return new MotionStudyProperties(fps);
        }

        public bool SetTime(double Time)
        {
            time = Time;
            foreach (var group in keys.OrderBy(k => k.time).GroupBy(k => k.component + "|" + k.camera))
            {
                Key first = group.First();
                if (first.component != null)
                {
                    Component2 comp = doc.FindComponent(first.component);
                    comp.translation = At(group, k => k.translation) ?? comp.translation;
                    comp.rotation = At(group, k => k.rotation) ?? comp.rotation;
                }
                else
                {
                    Camera cam = doc.cameras.Single(c => c.name == first.camera);
                    cam.position = At(group, k => k.position) ?? cam.position;
                    cam.view = At(group, k => k.view) ?? cam.view;
                    cam.up = At(group, k => k.up) ?? cam.up;
                }
            }
            return true;
        }

        /// <summary>The value at this study's time from the keys that give it, or null.</summary>
        double[] At(IEnumerable<Key> group, Func<Key, double[]> value)
        {
            var given = group.Where(k => value(k) != null).ToList();
            if (given.Count == 0)
                return null;
            int next = given.FindIndex(k => k.time >= time);
            if (next <= 0)
                return (double[])value(given[next < 0 ? given.Count - 1 : 0]).Clone();
            Key a = given[next - 1], b = given[next];
            double f = (time - a.time) / (b.time - a.time);
            return value(a).Select((v, i) => v + (value(b)[i] - v) * f).ToArray();
        }

        /// <summary>
        /// Empty body: the stub never plays a study, so there is nothing to stop, whereas the host
        /// halts playback.
        /// </summary>
        public void Stop()
        {
        }
    }

    public class MotionStudyProperties
    {
        readonly double fps;

        internal MotionStudyProperties(double fps_)
        {
            fps = fps_;
        }

        public double GetFrameRate()
        {
            return fps;
        }
    }
}
